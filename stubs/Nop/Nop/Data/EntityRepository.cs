// Stand-in for nopCommerce: written from how the plug-in calls it.
using System.Linq.Expressions;
using LinqToDB;
using LinqToDB.Data;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Events;
using Nop.Services.Events;

namespace Nop.Data;

/// <summary><see cref="IRepository{TEntity}"/> over PostgreSQL through linq2db.</summary>
public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
{
    private readonly DataSettings _dataSettings;
    private readonly IEventPublisher _eventPublisher;

    public EntityRepository(DataSettings dataSettings, IEventPublisher eventPublisher)
    {
        _dataSettings = dataSettings;
        _eventPublisher = eventPublisher;
    }

    private DataOptions Options => NopMappingSchema.GetDataOptions<TEntity>(_dataSettings.ConnectionString);

    /// <summary>Each query opens and closes its own connection.</summary>
    public IQueryable<TEntity> Table => new DataContext(Options).GetTable<TEntity>();

    /// <summary>
    /// Unlike nopCommerce, which caches the entity under the key and leaves out soft-deleted
    /// entities when includeDeleted is false, this stub reads the table on every call.
    /// </summary>
    public async Task<TEntity> GetByIdAsync(int? id, Func<ICacheKeyService, CacheKey> getCacheKey = null, bool includeDeleted = true)
    {
        return id is null or 0 ? null : await Table.FirstOrDefaultAsync(e => e.Id == id);
    }

    public async Task<IList<TEntity>> GetByIdsAsync(IList<int> ids)
    {
        var entities = await Table.Where(e => ids.Contains(e.Id)).ToListAsync();
        return ids.Select(id => entities.FirstOrDefault(e => e.Id == id)).Where(e => e != null).ToList();
    }

    public async Task InsertAsync(TEntity entity, bool publishEvent = true)
    {
        await using (var db = new DataConnection(Options))
            entity.Id = await db.InsertWithInt32IdentityAsync(entity);

        if (publishEvent)
            await _eventPublisher.PublishAsync(new EntityInsertedEvent<TEntity>(entity));
    }

    public async Task InsertAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        await using (var db = new DataConnection(Options))
        await using (var transaction = await db.BeginTransactionAsync())
        {
            foreach (var entity in entities)
                entity.Id = await db.InsertWithInt32IdentityAsync(entity);
            await transaction.CommitAsync();
        }

        if (publishEvent)
            foreach (var entity in entities)
                await _eventPublisher.PublishAsync(new EntityInsertedEvent<TEntity>(entity));
    }

    public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
    {
        await using (var db = new DataConnection(Options))
            await db.UpdateAsync(entity);

        if (publishEvent)
            await _eventPublisher.PublishAsync(new EntityUpdatedEvent<TEntity>(entity));
    }

    public async Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        await using (var db = new DataConnection(Options))
        await using (var transaction = await db.BeginTransactionAsync())
        {
            foreach (var entity in entities)
                await db.UpdateAsync(entity);
            await transaction.CommitAsync();
        }

        if (publishEvent)
            foreach (var entity in entities)
                await _eventPublisher.PublishAsync(new EntityUpdatedEvent<TEntity>(entity));
    }

    /// <summary>
    /// This stub always removes the row, whereas nopCommerce sets Deleted on a soft-deletable
    /// entity and updates it instead.
    /// </summary>
    public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
    {
        await using (var db = new DataConnection(Options))
            await db.DeleteAsync(entity);

        if (publishEvent)
            await _eventPublisher.PublishAsync(new EntityDeletedEvent<TEntity>(entity));
    }

    /// <summary>
    /// Here too the rows are removed even for soft-deletable entities, which nopCommerce marks as
    /// Deleted instead.
    /// </summary>
    public async Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true)
    {
        var ids = entities.Select(e => e.Id).ToList();
        await using (var db = new DataConnection(Options))
            await db.GetTable<TEntity>().Where(e => ids.Contains(e.Id)).DeleteAsync();

        if (publishEvent)
            foreach (var entity in entities)
                await _eventPublisher.PublishAsync(new EntityDeletedEvent<TEntity>(entity));
    }

    public async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
    {
        await using var db = new DataConnection(Options);
        return await db.GetTable<TEntity>().Where(predicate).DeleteAsync();
    }
}
