// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Orders;

public class Order : BaseEntity
{
    public int StoreId { get; set; }

    public int OrderStatusId { get; set; }

    public int PaymentStatusId { get; set; }

    public bool Deleted { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
