// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Core;

/// <summary>
/// The current customer is the first active one (the host's guest); the working language is the
/// first published language by display order.
/// </summary>
public class WorkContext : IWorkContext
{
    private readonly IRepository<Customer> _customerRepository;
    private readonly IRepository<Language> _languageRepository;
    private Customer _customer;
    private Language _language;

    public WorkContext(IRepository<Customer> customerRepository, IRepository<Language> languageRepository)
    {
        _customerRepository = customerRepository;
        _languageRepository = languageRepository;
    }

    public async Task<Customer> GetCurrentCustomerAsync()
    {
        return _customer ??= await _customerRepository.Table.Where(c => c.Active && !c.Deleted).OrderBy(c => c.Id).FirstOrDefaultAsync();
    }

    public async Task<Language> GetWorkingLanguageAsync()
    {
        return _language ??= await _languageRepository.Table.Where(l => l.Published).OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).FirstOrDefaultAsync()
            ?? new Language();
    }
}
