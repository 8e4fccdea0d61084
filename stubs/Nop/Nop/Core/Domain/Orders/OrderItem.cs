// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Orders;

public class OrderItem : BaseEntity
{
    public int OrderId { get; set; }

    public int ProductId { get; set; }

    public int Quantity { get; set; }
}
