// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Core;

/// <summary>The current store is the first store by display order.</summary>
public class StoreContext : IStoreContext
{
    private readonly IRepository<Store> _storeRepository;
    private Store _store;

    public StoreContext(IRepository<Store> storeRepository)
    {
        _storeRepository = storeRepository;
    }

    public async Task<Store> GetCurrentStoreAsync()
    {
        return _store ??= await _storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).FirstOrDefaultAsync() ?? new Store();
    }

    /// <summary>The host has one admin scope: all stores.</summary>
    public Task<int> GetActiveStoreScopeConfigurationAsync() => Task.FromResult(0);
}
