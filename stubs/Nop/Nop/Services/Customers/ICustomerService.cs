// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.Customers;

namespace Nop.Services.Customers;

public interface ICustomerService
{
    Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName);

    /// <summary>The ids of the customer's (active, unless showHidden) roles.</summary>
    Task<int[]> GetCustomerRoleIdsAsync(Customer customer, bool showHidden = false);

    Task<IList<CustomerRole>> GetAllCustomerRolesAsync(bool showHidden = false);
}
