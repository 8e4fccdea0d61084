// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core;
using Nop.Core.Domain.Stores;

namespace Nop.Services.Stores;

/// <summary>Store mappings: which stores show an entity.</summary>
public interface IStoreMappingService
{
    Task<IQueryable<TEntity>> ApplyStoreMapping<TEntity>(IQueryable<TEntity> query, int storeId)
        where TEntity : BaseEntity, IStoreMappingSupported;

    Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId)
        where TEntity : BaseEntity, IStoreMappingSupported;
}
