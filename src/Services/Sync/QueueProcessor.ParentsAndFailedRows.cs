/*
 * Maps claimed queue rows to the products they affect and writes back the outcome of failed rows.
 * ExpandWithParentsAsync adds the parents of each row's product. FlushFailedOutcomesAsync either
 * schedules a retry with exponential backoff or marks rows as failed for good.
 */
using LinqToDB;
using Nop.Core.Domain.Catalog;
using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class QueueProcessor : IQueueProcessor
{
    #region Methods

    private async Task<Dictionary<int, HashSet<int>>> ExpandWithParentsAsync(
        IList<ElasticQueueItem> rows,
        SyncContext context,
        CancellationToken cancellationToken)
    {
        // Keyed by queue row Id. Rows with an EntityId of 0 or less get an empty set, which stays
        // empty.
        var groups = rows.ToDictionary(
            row => row.Id,
            row => row.EntityId > 0 ? [row.EntityId] : new HashSet<int>());
        var productRows = rows.Where(row => row.EntityId > 0).ToList();

        if (!productRows.Any())
            return groups;

        var requestedIds = groups.Values.SelectMany(ids => ids).ToHashSet();
        var parentsByChild = await GetParentsByChildAsync(requestedIds);

        foreach (var ids in groups.Values)
        {
            // Each set gains the parents of its products; the HashSet drops IDs already present.
            var parentIds = ids.SelectMany(id => parentsByChild[id]).ToList();
            ids.UnionWith(parentIds);
        }

        return groups;
    }


    private async Task<int> FlushFailedOutcomesAsync(
        IList<(ElasticQueueItem Row, ElasticFailure Outcome)> failedRows,
        SyncContext context)
    {
        var failedForGoodCount = 0;
        // Rows sharing attempts, message and permanence get the same new values, so each group is
        // written with one update per chunk.
        var grouped = failedRows.GroupBy(item => (item.Row.Attempts, item.Outcome.Message, item.Outcome.IsPermanent));

        foreach (var group in grouped)
        {
            var attempts = group.Key.Attempts + 1;
            var giveUp = group.Key.IsPermanent || attempts >= MaxAttempts;
            var status = giveUp ? (int)QueueItemStatus.Failed : (int)QueueItemStatus.Pending;
            // The delay is 5·2^attempts seconds with the exponent capped at MaxRetryExponent;
            // attempt 3 waits 40 seconds.
            var notBeforeUtc = context.NowUtc.AddSeconds(5 * Math.Pow(2, Math.Min(attempts, MaxRetryExponent)));
            var lastError = Truncate(group.Key.Message, 1_000);

            foreach (var chunk in group.Select(item => item.Row.Id).Chunk(500))
            {
                // Only rows still holding this run's token and enqueued no later than the run's
                // start are updated, and their claim is cleared.
                var updatedCount = await GetFreshTable<ElasticQueueItem>(_queueItemRepository)
                    .Where(row => chunk.Contains(row.Id) && row.ClaimToken == context.ClaimToken &&
                        row.EnqueuedOnUtc <= context.NowUtc)
                    .Set(row => row.Attempts, attempts)
                    .Set(row => row.Status, status)
                    .Set(row => row.NotBeforeUtc, notBeforeUtc)
                    .Set(row => row.LastError, lastError)
                    .Set(row => row.ClaimToken, (string)null)
                    .Set(row => row.ClaimedOnUtc, (DateTime?)null)
                    .UpdateAsync();

                if (giveUp)
                    failedForGoodCount += updatedCount;
            }
        }

        return failedForGoodCount;
    }
    #endregion
}
