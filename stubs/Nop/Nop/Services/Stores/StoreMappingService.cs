// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

/// <summary>An entity limited to stores is shown in the stores its mappings name.</summary>
public class StoreMappingService : IStoreMappingService
{
    private readonly CatalogSettings _catalogSettings;
    private readonly IRepository<StoreMapping> _storeMappingRepository;

    public StoreMappingService(CatalogSettings catalogSettings, IRepository<StoreMapping> storeMappingRepository)
    {
        _catalogSettings = catalogSettings;
        _storeMappingRepository = storeMappingRepository;
    }

    public Task<IQueryable<TEntity>> ApplyStoreMapping<TEntity>(IQueryable<TEntity> query, int storeId)
        where TEntity : BaseEntity, IStoreMappingSupported
    {
        if (storeId == 0 || _catalogSettings.IgnoreStoreLimitations)
            return Task.FromResult(query);

        var entityName = typeof(TEntity).Name;
        var mapped = _storeMappingRepository.Table.Where(sm => sm.EntityName == entityName && sm.StoreId == storeId);

        return Task.FromResult(query.Where(entity => !entity.LimitedToStores || mapped.Any(sm => sm.EntityId == entity.Id)));
    }

    public async Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId)
        where TEntity : BaseEntity, IStoreMappingSupported
    {
        if (entity == null)
            return false;

        if (storeId == 0 || _catalogSettings.IgnoreStoreLimitations || !entity.LimitedToStores)
            return true;

        var entityName = typeof(TEntity).Name;

        return await _storeMappingRepository.Table.AnyAsync(sm =>
            sm.EntityName == entityName && sm.EntityId == entity.Id && sm.StoreId == storeId);
    }
}
