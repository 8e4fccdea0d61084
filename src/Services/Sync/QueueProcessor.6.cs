#nullable enable
using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class QueueProcessor : IQueueProcessor
{
    /// <summary>
    /// Rows per chunk when bulk-deleting processed queue items.
    /// </summary>
    private const int BATCH_SIZE = 500;

    public async Task ClaimNextAsync()
    {
        try
        {
            var claimToken = await _elasticSyncStateClient.GetAsync(SyncStateKeys.ACTIVE_CLAIM_TOKEN);
            if (!string.IsNullOrEmpty(claimToken) && claimToken.Trim().StartsWith(":", StringComparison.Ordinal))
            {
                var deletedRowCount = await _elasticStateRepository.DeleteAsync(x => x.Key == SyncStateKeys.ACTIVE_CLAIM_TOKEN && x.Value == claimToken);
                if (deletedRowCount > 0)
                {
                    await ReleaseClaimAsync($"{SyncStateKeys.CLAIM_PREFIX}{claimToken}_INCOMPLETE");
                }
            }
        }
        catch (Exception ex)
        {
            await LogSyncErrorAsync(nameof(ClaimNextAsync), "Failed to release the stale claim.", ex);
        }
    }

    private async Task<int> ProcessRowsAsync(IList<ElasticQueueItem> rows, Context context, Dictionary<int, HashSet<int>> productsByRow)
    {
        var queueProductIds = new List<int>();
        var queueStoreRows = new List<(ElasticQueueItem Row, StoreRowPayload Payload)>();

        foreach (var row in rows)
        {
            if (context.ProcessedRowIds.Contains(row.Id)) continue;

            if (WasAttemptedWithSameProducts(row, productsByRow, context))
            {
                context.SkippedCount++;
                continue;
            }

            var storeRow = TryBuildStoreRowPayload(row, productsByRow, context);
            if (storeRow is null)
            {
                queueProductIds.Add(row.Id);
            }
            else
            {
                queueStoreRows.Add((row, storeRow));
            }
        }

        await EnqueueMissingRowsAsync(queueProductIds, context);

        var indexed = await StoreRowPayloadsAsync(queueStoreRows, context);

        await MarkRowIdsSeenAsync(context);

        return indexed;
    }

    private async Task DeleteProcessedRowsAsync(Context context, IList<int> rowIds)
    {
        var token = context.ClaimToken;
        var cutoffUtc = context.CutoffUtc;

        foreach (var chunk in rowIds.Chunk(BATCH_SIZE))
        {
            await _elasticQueueItemRepository.DeleteAsync(x =>
                chunk.Contains(x.Id) && x.ClaimToken == token && x.EnqueuedOnUtc <= cutoffUtc);
        }
    }
}
