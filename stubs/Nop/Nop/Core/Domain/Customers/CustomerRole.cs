// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Customers;

public class CustomerRole : BaseEntity
{
    public string Name { get; set; }

    public string SystemName { get; set; }

    public bool Active { get; set; }
}
