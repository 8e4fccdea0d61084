using Nop.Core;
using Nop.Data;
using Nop.Services.Logging;
using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class RebuildService : IRebuildService
{
    #region Methods

    public async Task<int> DrainPendingAsync(IList<(int eid, DateTime stamp)> coveredRows)
    {
        var pending = 0;
        var deleted = 0;

        foreach (var chunk in coveredRows.OrderBy(row => row.stamp).ThenBy(row => row.eid).Chunk(500))
        {
            var ids = chunk.Select(row => row.eid).ToArray();
            var fingerprint = await _elasticQueueItemRepository.Table
                .Where(x => ids.Contains(x.Id) && x.Status == pending)
                .Select(x => new { Id = x.Id, EnqueuedOnUtc = x.EnqueuedOnUtc })
                .ToListAsync();

            var stampsAtStart = chunk.ToDictionary(row => row.eid, row => row.stamp);
            var unchanged = fingerprint
                .Where(item => stampsAtStart.TryGetValue(item.Id, out var startStamp) && item.EnqueuedOnUtc == startStamp)
                .ToList();

            if (unchanged.Count == 0)
                continue;

            var unchangedIds = unchanged.Select(item => item.Id).ToArray();
            var minStamp = unchanged.Min(item => item.EnqueuedOnUtc);
            var maxStamp = unchanged.Max(item => item.EnqueuedOnUtc);

            deleted += await _elasticQueueItemRepository.DeleteAsync(x => unchangedIds.Contains(x.Id)
                                                     && x.Status == pending
                                                     && x.EnqueuedOnUtc >= minStamp
                                                     && x.EnqueuedOnUtc <= maxStamp);
        }

        return deleted;
    }

    #endregion
}
