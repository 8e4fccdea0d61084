// Stand-in for nopCommerce: written from how the plug-in calls it.
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Caching;

namespace Nop.Data;

/// <summary>Reads and writes one entity's table; writes publish entity events.</summary>
public interface IRepository<TEntity> where TEntity : BaseEntity
{
    /// <summary>A linq2db query over the table.</summary>
    IQueryable<TEntity> Table { get; }

    /// <summary>The entity with the id; the cache key and the deleted flag are the store's and change nothing here.</summary>
    Task<TEntity> GetByIdAsync(int? id, Func<ICacheKeyService, CacheKey> getCacheKey = null, bool includeDeleted = true);

    Task<IList<TEntity>> GetByIdsAsync(IList<int> ids);

    Task InsertAsync(TEntity entity, bool publishEvent = true);

    Task InsertAsync(IList<TEntity> entities, bool publishEvent = true);

    Task UpdateAsync(TEntity entity, bool publishEvent = true);

    Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);

    Task DeleteAsync(TEntity entity, bool publishEvent = true);

    Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true);

    Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
}
