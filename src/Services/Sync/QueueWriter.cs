/*
 * Writes sync work into a database queue of items keyed by kind and entity id, and offers read and
 * retry helpers for that queue. Each enqueue path first resets any existing row for a kind and id
 * back to Pending, then inserts rows for ids that have none. When a batch insert throws, it falls
 * back to writing one row at a time. Database writes run in a scope that suppresses any ambient
 * transaction, and the sync worker is kicked only after that scope is disposed. The hint path
 * throttles through a static, process-wide map of recent hint times, skips while the rebuild lock
 * is held, and swallows every error, logging a warning at most once per ten minutes.
 */
using System.Transactions;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using LinqToDB;
using LinqToDB.Internal.Linq;
using Nop.Core.Caching;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public class QueueWriter : IQueueWriter
{

    /// <summary>
    /// Minimum gap between warnings sent to the logger by HandleExceptionAsync; it is measured
    /// against the static _lastFailureLogTicks, so it applies across all instances.
    /// </summary>
    private static readonly TimeSpan FailureLogThrottle = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Cap for GetFailedAsync, so take=5000 returns at most 1000 rows.
    /// </summary>
    private const int MaxFailedTake = 1000;

    /// <summary>
    /// Ids are processed in chunks of this size, which keeps each Contains list in the queries
    /// bounded.
    /// </summary>
    private const int ProductIdChunk = 500;
    private const int ProductIdConcurrent = 100;

    /// <summary>
    /// DateTime ticks are 100 ns, so 600,000,000 ticks is 60 seconds; a product hinted again within
    /// this window is dropped.
    /// </summary>
    private const int RecentHintWindowTicks = 600_000_000;
    /// <summary>
    /// When the map grows past this size, FilterRecentlyHinted prunes expired entries, and it
    /// clears the whole map if the count is still too high.
    /// </summary>
    private const int MaxRecentEnqueueTickEntries = 10_000;
    /// <summary>
    /// Maps a product id to the tick of its last accepted hint; being static, the throttle spans
    /// every QueueWriter in the process.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, long> RecentProductEnqueueTicks = new();

    /// <summary>
    /// Read and written only through Interlocked; its initial 0 lets the first failure always log.
    /// </summary>
    private static long _lastFailureLogTicks;

    private readonly ElasticSearchSettings _elasticSearchSettings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IDocStateGuard _docStateGuard;
    private readonly ILocker _locker;
    private readonly ILogger _logger;
    private readonly Nop.Data.IRepository<ElasticQueueItem> _queueItemRepository;
    private readonly ISyncKicker _syncKicker;

    public QueueWriter(
        ElasticSearchSettings elasticSearchSettings,
        ZENDATRALogger zendatraLogger,
        IDocStateGuard docStateGuard,
        ILocker locker,
        ILogger logger,
        Nop.Data.IRepository<ElasticQueueItem> queueItemRepository,
        ISyncKicker syncKicker)
    {
        _elasticSearchSettings = elasticSearchSettings;
        _zendatraLogger = zendatraLogger;
        _docStateGuard = docStateGuard;
        _locker = locker;
        _logger = logger;
        _queueItemRepository = queueItemRepository;
        _syncKicker = syncKicker;
    }

    /// <summary>
    /// Suppress keeps queue writes out of any caller's ambient transaction, so a rollback there
    /// does not undo them; async flow is enabled so the scope survives the awaits inside the using
    /// blocks.
    /// </summary>
    private static TransactionScope CreateQueueWorkScope() => new(TransactionScopeOption.Suppress, TransactionScopeAsyncFlowOption.Enabled);

    /// <summary>
    /// When the repository query exposes a LinqToDB data context, this returns a fresh table from
    /// it for the Set/UpdateAsync chains; otherwise it returns the repository table unchanged.
    /// </summary>
    private IQueryable<ElasticQueueItem> QueueTableFromDataContext()
    {
        var table = _queueItemRepository.Table;
        if (table is IExpressionQuery { DataContext: not null } query)
            return query.DataContext.GetTable<ElasticQueueItem>();

        return table;
    }

    /// <summary>
    /// Full items accept any id, and a negative id is clamped to 0 (-3 becomes 0); other kinds with
    /// an id of 0 or less are ignored without error. NotBeforeUtc is now plus the debounce delay.
    /// </summary>
    public virtual async Task EnqueueAsync(QueueItemKind kind, int entityId)
    {
        if (!_elasticSearchSettings.Enabled) return;

        if (kind == QueueItemKind.Full)
        {
            entityId = Math.Max(entityId, 0);
        }
        else if (entityId <= 0)
        {
            return;
        }

        var nowUtc = DateTime.UtcNow;
        var notBeforeUtc = nowUtc.AddSeconds(ElasticDefaults.QueueDebounceSeconds);

        using (CreateQueueWorkScope())
        {
            await UpsertOneAsync((int)kind, entityId, nowUtc, notBeforeUtc);
        }

        _syncKicker.Kick();
    }

    public virtual async Task EnqueueProductsAsync(IEnumerable<int> productIds)
    {
        if (!_elasticSearchSettings.Enabled || productIds == null) return;

        // Drops ids of 0 or less and duplicates, so [5,0,5,7] becomes [5,7].
        var unique = productIds.Where(id => id > 0).Distinct().ToList();
        if (!unique.Any()) return;

        var kind = (int)QueueItemKind.Product;
        var nowUtc = DateTime.UtcNow;
        var notBeforeUtc = nowUtc.AddSeconds(ElasticDefaults.QueueDebounceSeconds);

        using (CreateQueueWorkScope())
        {
            foreach (var chunk in unique.Chunk(ProductIdChunk))
            {
                // Existing rows are reset first, and the query below then lists every id that
                // already has a row, so only the remainder is inserted.
                await RefreshExistingAsync(kind, chunk, nowUtc, notBeforeUtc);

                var existing = await _queueItemRepository.Table
                    .Where(item => item.Kind == kind && chunk.Contains(item.EntityId))
                    .Select(item => item.EntityId)
                    .ToListAsync();

                var missing = chunk.Except(existing).ToList();
                if (!missing.Any()) continue;

                try
                {
                    await _queueItemRepository.InsertAsync(
                        missing.Select(id => CreateQueueItem(kind, id, nowUtc, notBeforeUtc)).ToList(),
                        publishEvent: false);
                }
                catch
                {
                    // If the batch insert throws, for example because a row was added
                    // concurrently, each id goes through UpsertOneAsync, which rethrows only when
                    // it can neither insert nor refresh a row.
                    foreach (var id in missing)
                        await UpsertOneAsync(kind, id, nowUtc, notBeforeUtc);
                }
            }
        }

        _syncKicker.Kick();
    }

    public virtual async Task HintStaleProductsAsync(IList<int> productIds)
    {
        try
        {
            if (!_elasticSearchSettings.Enabled || productIds == null || productIds.Count == 0) return;

            // Throttling runs before the lock check and any database work. Accepted ids are
            // stamped even if the method then returns because of the lock, so they stay suppressed
            // for the rest of the minute.
            var candidates = FilterRecentlyHinted(productIds, DateTime.UtcNow.Ticks);
            if (!candidates.Any()) return;

            // skip while a generation task is already running
            if (await _locker.IsTaskRunningAsync(ElasticDefaults.RebuildLockKey))
                return;

            var kind = (int)QueueItemKind.Product;
            var nowUtc = DateTime.UtcNow;
            var notBeforeUtc = nowUtc.AddSeconds(ElasticDefaults.QueueDebounceSeconds);
            var enqueued = 0;

            using (CreateQueueWorkScope())
            {
                // ForgetAsync is called for all candidates before any row is inserted.
                await _docStateGuard.ForgetAsync(candidates);

                // Unlike EnqueueProductsAsync, existing rows are not refreshed here; only ids
                // without a row are inserted, and other rows keep their status and NotBeforeUtc.
                foreach (var chunk in candidates.Chunk(ProductIdChunk))
                {
                    var existing = await _queueItemRepository.Table
                        .Where(item => item.Kind == kind && chunk.Contains(item.EntityId))
                        .Select(item => item.EntityId)
                        .ToListAsync();

                    var missing = chunk.Except(existing).ToList();
                    if (!missing.Any()) continue;

                    // Adds the number of rows actually inserted, which only the diagnostic line
                    // below uses.
                    enqueued += await InsertEntityIdsIfMissingAsync(kind, missing, nowUtc, notBeforeUtc);
                }
            }

            _syncKicker.Kick();

            // Shows at most the first 20 ids and appends "..." when there are more.
            if (_elasticSearchSettings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"[diag] sync-hint: productIds=[{string.Join(",", candidates.Take(20))}{(candidates.Count > 20 ? "..." : string.Empty)}] enqueued={enqueued}");
        }
        catch (Exception ex)
        {
            // Every error ends here, so the method never throws to its caller.
            await HandleExceptionAsync(ex);
        }
    }

    /// <summary>
    /// Hot path: a product hinted again within about one minute is skipped.
    /// Returns the positive, distinct ids that passed.
    /// </summary>
    private static List<int> FilterRecentlyHinted(IEnumerable<int> productIds, long nowTicks)
    {
        var result = new List<int>();

        foreach (var id in productIds.Where(id => id > 0).Distinct())
        {
            var accepted = false;
            // An id is accepted only when this call writes its tick. A failed TryUpdate or TryAdd
            // means another thread changed the entry, so the loop reads it again.
            while (true)
            {
                if (RecentProductEnqueueTicks.TryGetValue(id, out var hintedTicks))
                {
                    // A stored tick in the future, such as after the clock moved back, counts as
                    // expired and is overwritten.
                    if (nowTicks >= hintedTicks && nowTicks - hintedTicks < RecentHintWindowTicks)
                        break;

                    if (!RecentProductEnqueueTicks.TryUpdate(id, nowTicks, hintedTicks))
                        continue;

                    accepted = true;
                    break;
                }

                if (RecentProductEnqueueTicks.TryAdd(id, nowTicks))
                {
                    accepted = true;
                    break;
                }
            }

            if (accepted)
                result.Add(id);
        }

        // Entries outside the window are removed. If more than 10,000 recent ones remain, the map
        // is cleared, and those ids can be hinted again at once.
        if (RecentProductEnqueueTicks.Count > MaxRecentEnqueueTickEntries)
        {
            foreach (var entry in RecentProductEnqueueTicks)
            {
                if (nowTicks < entry.Value || nowTicks - entry.Value >= RecentHintWindowTicks)
                    RecentProductEnqueueTicks.TryRemove(entry);
            }

            if (RecentProductEnqueueTicks.Count > MaxRecentEnqueueTickEntries)
                RecentProductEnqueueTicks.Clear();
        }

        return result;
    }

    /// <summary>Resets already queued rows of the given kind and ids back to pending; returns the number of rows updated.</summary>
    private async Task<int> RefreshExistingAsync(int kind, int[] entityIds, DateTime nowUtc, DateTime notBeforeUtc)
    {
        // NotBeforeUtc only moves earlier: with a stored 12:00:10 and a new 12:00:05 the row gets
        // 12:00:05, while a stored 12:00:02 stays. Claim fields are left as they are.
        return await QueueTableFromDataContext()
            .Where(item => item.Kind == kind && entityIds.Contains(item.EntityId))
            .Set(item => item.EnqueuedOnUtc, nowUtc)
            .Set(item => item.NotBeforeUtc, item => item.NotBeforeUtc < notBeforeUtc ? item.NotBeforeUtc : notBeforeUtc)
            .Set(item => item.Status, (int)QueueItemStatus.Pending)
            .Set(item => item.Attempts, 0)
            .Set(item => item.LastError, (string)null)
            .UpdateAsync();
    }

    /// <summary>
    /// Tries an update, then an insert. If the insert throws, a second refresh covers a row
    /// inserted concurrently, and the original exception is rethrown only when still no row
    /// matches.
    /// </summary>
    private async Task UpsertOneAsync(int kind, int entityId, DateTime nowUtc, DateTime notBeforeUtc)
    {
        var entityIds = new[] { entityId };
        if (await RefreshExistingAsync(kind, entityIds, nowUtc, notBeforeUtc) > 0)
            return;

        try
        {
            await _queueItemRepository.InsertAsync(CreateQueueItem(kind, entityId, nowUtc, notBeforeUtc), publishEvent: false);
        }
        catch
        {
            // a concurrent insert may have won the unique index
            if (await RefreshExistingAsync(kind, entityIds, nowUtc, notBeforeUtc) == 0)
                throw;
        }
    }

    /// <summary>
    /// Tries one batch insert and returns its full count. If it throws, each row is inserted alone,
    /// and any exception for a row is swallowed, not only duplicates. The return value is the
    /// number of rows that succeeded.
    /// </summary>
    private async Task<int> InsertEntityIdsIfMissingAsync(int kind, IList<int> entityIds, DateTime nowUtc, DateTime notBeforeUtc)
    {
        try
        {
            await _queueItemRepository.InsertAsync(
                entityIds.Select(id => CreateQueueItem(kind, id, nowUtc, notBeforeUtc)).ToList(),
                publishEvent: false);
            return entityIds.Count;
        }
        catch
        {
            var inserted = 0;

            foreach (var entityId in entityIds)
            {
                try
                {
                    await _queueItemRepository.InsertAsync(
                        CreateQueueItem(kind, entityId, nowUtc, notBeforeUtc),
                        publishEvent: false);
                    inserted++;
                }
                catch
                {
                    // already queued
                }
            }

            return inserted;
        }
    }

    /// <summary>
    /// Claim fields are null, so a new row starts unclaimed and Pending.
    /// </summary>
    private static ElasticQueueItem CreateQueueItem(int kind, int entityId, DateTime nowUtc, DateTime notBeforeUtc) =>
        new()
        {
            Kind = kind,
            EntityId = entityId,
            EnqueuedOnUtc = nowUtc,
            NotBeforeUtc = notBeforeUtc,
            Attempts = 0,
            Status = (int)QueueItemStatus.Pending,
            LastError = null,
            ClaimToken = null,
            ClaimedOnUtc = null
        };

    public virtual async Task<int> CountPendingAsync() =>
        await _queueItemRepository.Table.CountAsync(item =>
            item.Status == (int)QueueItemStatus.Pending);

    public virtual async Task<int> CountFailedAsync() =>
        await _queueItemRepository.Table.CountAsync(item =>
            item.Status == (int)QueueItemStatus.Failed);

    public virtual async Task<TimeSpan?> GetOldestPendingAgeAsync()
    {
        // Projecting to a nullable DateTime makes MinAsync return null rather than throw when no
        // row is pending.
        var pendingMinDateUtc = await _queueItemRepository.Table
            .Where(item => item.Status == (int)QueueItemStatus.Pending)
            .Select(item => (DateTime?)item.EnqueuedOnUtc)
            .MinAsync();
        if (pendingMinDateUtc is not { } dateUtc) return null;

        var age = DateTime.UtcNow - DateTime.SpecifyKind(dateUtc, DateTimeKind.Utc);
        // A negative age, when the stored time is ahead of the clock, is reported as zero.
        return age < TimeSpan.Zero ? TimeSpan.Zero : age;
    }

    /// <summary>
    /// Returns Failed items to Pending: Attempts=0, NotBeforeUtc=now, claim cleared.
    /// Kicks the sync worker when anything was updated.
    /// </summary>
    public virtual async Task RetryFailedAsync()
    {
        var nowUtc = DateTime.UtcNow;
        int updated;

        using (CreateQueueWorkScope())
        {
            // Clears the claim and makes rows due at once, but leaves LastError in place, unlike
            // RefreshExistingAsync.
            updated = await QueueTableFromDataContext()
                .Where(item => item.Status == (int)QueueItemStatus.Failed)
                .Set(item => item.Status, (int)QueueItemStatus.Pending)
                .Set(item => item.Attempts, 0)
                .Set(item => item.NotBeforeUtc, nowUtc)
                .Set(item => item.ClaimToken, (string)null)
                .Set(item => item.ClaimedOnUtc, (DateTime?)null)
                .UpdateAsync();
        }

        if (updated > 0) _syncKicker.Kick();
    }

    /// <summary>
    /// For the queue panel: the latest Failed items, newest NotBeforeUtc first. Read-only.
    /// </summary>
    public virtual async Task<IList<ElasticQueueItem>> GetFailedAsync(int take)
    {
        // A take of 0 or less gives 100, 50 gives 50, and 2000 gives 1000; ties on NotBeforeUtc
        // are broken by the higher Id.
        var limit = take <= 0 ? 100 : Math.Min(take, MaxFailedTake);
        return await _queueItemRepository.Table
            .Where(item => item.Status == (int)QueueItemStatus.Failed)
            .OrderByDescending(item => item.NotBeforeUtc)
            .ThenByDescending(item => item.Id)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>
    /// Debug output is written on every call, before the throttle. The compare-exchange lets only
    /// one of several threads racing inside the same window log the warning, and the outer catch
    /// keeps the handler itself from throwing.
    /// </summary>
    private async Task HandleExceptionAsync(Exception exception)
    {
        try
        {
            if (_elasticSearchSettings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"{Environment.NewLine}{exception}");

            var nowTicks = DateTime.UtcNow.Ticks;
            var lastTicks = Interlocked.Read(ref _lastFailureLogTicks);
            if (nowTicks - lastTicks < FailureLogThrottle.Ticks) return;
            if (Interlocked.CompareExchange(ref _lastFailureLogTicks, nowTicks, lastTicks) != lastTicks) return;

            await _logger.WarningAsync($"{PluginLog.SystemName} Failed to update queue: {exception.Message}",
                exception);
        }
        catch { }
    }
}
