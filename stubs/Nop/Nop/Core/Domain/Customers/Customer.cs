// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Customers;

public class Customer : BaseEntity
{
    public Guid CustomerGuid { get; set; }

    public string Email { get; set; }

    public bool Active { get; set; }

    public bool Deleted { get; set; }
}
