/*
 * Deletes the snapshot's queue rows that are still pending and still carry the enqueue time they
 * had when the snapshot was taken. A row enqueued again in the meantime is kept for the next sync.
 * It returns how many rows were deleted.
 */
using Nop.Core;
using Nop.Data;
using Nop.Services.Logging;
using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class RebuildService : IRebuildService
{
    #region Methods

    public async Task<int> DrainPendingAsync(IList<(int Id, DateTime EnqueuedOnUtc)> coveredRows)
    {
        var pending = (int)QueueItemStatus.Pending;
        var deleted = 0;

        foreach (var chunk in coveredRows.OrderBy(row => row.EnqueuedOnUtc).ThenBy(row => row.Id).Chunk(500))
        {
            var ids = chunk.Select(row => row.Id).ToArray();
            var current = await _queueItemRepository.Table
                .Where(x => ids.Contains(x.Id) && x.Status == pending)
                .Select(x => new { Id = x.Id, EnqueuedOnUtc = x.EnqueuedOnUtc })
                .ToListAsync();

            var stampsAtStart = chunk.ToDictionary(row => row.Id, row => row.EnqueuedOnUtc);
            // A row whose stamp has moved was enqueued again after the snapshot and is kept. For
            // example, a row stamped 10:00:00 in the snapshot but 10:00:05 now stays.
            var unchanged = current
                .Where(item => stampsAtStart.TryGetValue(item.Id, out var startStamp) && item.EnqueuedOnUtc == startStamp)
                .ToList();

            if (unchanged.Count == 0)
                continue;

            var unchangedIds = unchanged.Select(item => item.Id).ToArray();
            var minStamp = unchanged.Min(item => item.EnqueuedOnUtc);
            var maxStamp = unchanged.Max(item => item.EnqueuedOnUtc);

            // The stamp range repeats the check inside the delete itself, so a row re-enqueued
            // after the read with a stamp past the chunk's newest one is not removed.
            deleted += await _queueItemRepository.DeleteAsync(x => unchangedIds.Contains(x.Id)
                                                     && x.Status == pending
                                                     && x.EnqueuedOnUtc >= minStamp
                                                     && x.EnqueuedOnUtc <= maxStamp);
        }

        return deleted;
    }

    #endregion
}
