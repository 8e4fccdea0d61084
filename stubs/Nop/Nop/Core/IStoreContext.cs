// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.Stores;

namespace Nop.Core;

/// <summary>The store the current request is for.</summary>
public interface IStoreContext
{
    Task<Store> GetCurrentStoreAsync();

    /// <summary>The store whose settings the admin edits; 0 for all stores.</summary>
    Task<int> GetActiveStoreScopeConfigurationAsync();
}
