// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Customers;

/// <summary>Puts one customer in one role.</summary>
public class CustomerCustomerRoleMapping : BaseEntity
{
    public int CustomerId { get; set; }

    public int CustomerRoleId { get; set; }
}
