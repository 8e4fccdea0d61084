// Stand-in for nopCommerce: written from how the plug-in calls it.
using System.Linq.Expressions;
using Nop.Core;

namespace Nop.Data;

/// <summary>Reads and writes one entity's table; writes publish entity events.</summary>
public interface IRepository<TEntity> where TEntity : BaseEntity
{
    /// <summary>A linq2db query over the table.</summary>
    IQueryable<TEntity> Table { get; }

    Task<TEntity> GetByIdAsync(int? id);

    Task<IList<TEntity>> GetByIdsAsync(IList<int> ids);

    Task InsertAsync(TEntity entity, bool publishEvent = true);

    Task InsertAsync(IList<TEntity> entities, bool publishEvent = true);

    Task UpdateAsync(TEntity entity, bool publishEvent = true);

    Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);

    Task DeleteAsync(TEntity entity, bool publishEvent = true);

    Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true);

    Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
}
