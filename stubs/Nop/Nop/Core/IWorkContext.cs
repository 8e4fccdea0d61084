// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;

namespace Nop.Core;

/// <summary>The current request's customer and language.</summary>
public interface IWorkContext
{
    Task<Customer> GetCurrentCustomerAsync();

    Task<Language> GetWorkingLanguageAsync();
}
