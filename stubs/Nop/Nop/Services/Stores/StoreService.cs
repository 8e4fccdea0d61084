// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

public class StoreService : IStoreService
{
    private readonly IRepository<Store> _storeRepository;

    public StoreService(IRepository<Store> storeRepository)
    {
        _storeRepository = storeRepository;
    }

    public async Task<IList<Store>> GetAllStoresAsync()
    {
        return await _storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).ToListAsync();
    }
}
