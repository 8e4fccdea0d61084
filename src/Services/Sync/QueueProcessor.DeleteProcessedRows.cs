/*
 * Deletes queue rows that a run has finished with. It works in chunks of 500 and only touches rows
 * this run still owns.
 */
#nullable enable
using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class QueueProcessor : IQueueProcessor
{
    /// <summary>
    /// Rows per chunk when bulk-deleting processed queue items.
    /// </summary>
    private const int DeleteChunkSize = 500;

    private async Task DeleteProcessedRowsAsync(SyncContext context, IList<int> rowIds)
    {
        // Matching the token and the run's start time spares rows claimed by another worker or
        // enqueued after this run began.
        var token = context.ClaimToken;
        var cutoffUtc = context.NowUtc;

        foreach (var chunk in rowIds.Chunk(DeleteChunkSize))
        {
            await _queueItemRepository.DeleteAsync(row =>
                chunk.Contains(row.Id) && row.ClaimToken == token && row.EnqueuedOnUtc <= cutoffUtc);
        }
    }
}
