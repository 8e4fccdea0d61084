// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

public class CustomerService : ICustomerService
{
    private readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;
    private readonly IRepository<CustomerRole> _customerRoleRepository;

    public CustomerService(IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository, IRepository<CustomerRole> customerRoleRepository)
    {
        _customerRoleMappingRepository = customerRoleMappingRepository;
        _customerRoleRepository = customerRoleRepository;
    }

    public async Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName)
    {
        // A blank system name is queried here as it is, while nopCommerce returns null for it at
        // once.
        return await _customerRoleRepository.Table.OrderBy(r => r.Id).FirstOrDefaultAsync(r => r.SystemName == systemName);
    }

    public async Task<IList<CustomerRole>> GetAllCustomerRolesAsync(bool showHidden = false)
    {
        return await _customerRoleRepository.Table.Where(r => showHidden || r.Active).OrderBy(r => r.Name).ToListAsync();
    }

    public async Task<int[]> GetCustomerRoleIdsAsync(Customer customer, bool showHidden = false)
    {
        // A null customer gives an empty array here, while nopCommerce throws
        // ArgumentNullException.
        if (customer == null)
            return [];

        return (await (from mapping in _customerRoleMappingRepository.Table
                       join role in _customerRoleRepository.Table on mapping.CustomerRoleId equals role.Id
                       where mapping.CustomerId == customer.Id && (showHidden || role.Active)
                       select role.Id).ToListAsync()).ToArray();
    }
}
