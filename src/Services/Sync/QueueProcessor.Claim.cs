using LinqToDB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// Represents a queue item processor
/// </summary>
public partial class QueueProcessor : IQueueProcessor
{
    #region Methods

    /// <summary>
    /// Reclaim stale claims so crashed nodes do not block the queue forever
    /// </summary>
    /// <param name="context">Processing context</param>
    /// <returns>The data to process</returns>
    private async Task<IList<ElasticQueueItem>> ClaimAsync(SyncContext context)
    {
        var token = context.ClaimToken;
        var nowUtc = context.NowUtc;
        var reclaimBeforeUtc = nowUtc.AddMinutes(-ElasticDefaults.QueueReclaimMinutes);
        var pending = (int)QueueItemStatus.Pending;

        //select a small candidate window first
        var candidatesQuery = _queueItemRepository.Table
            .Where(row => row.Status == pending &&
                row.NotBeforeUtc <= nowUtc &&
                    (row.ClaimToken == null || row.ClaimedOnUtc == null || row.ClaimedOnUtc < reclaimBeforeUtc))
            .OrderBy(row => row.NotBeforeUtc)
            .ThenBy(row => row.Id)
            .Select(row => row.Id);

        var candidateIds = await candidatesQuery
            .Take(ElasticDefaults.QueueClaimBatchSize)
            .ToListAsync();

        if (!candidateIds.Any())
            return new List<ElasticQueueItem>();

        context.CandidateIds = candidateIds;

        //claim the candidate queue items
        var claimedRows = await GetFreshTable(_queueItemRepository)
            .Where(row => candidateIds.Contains(row.Id) &&
                row.Status == pending &&
                row.NotBeforeUtc <= nowUtc &&
                (row.ClaimToken == null || row.ClaimedOnUtc == null || row.ClaimedOnUtc < reclaimBeforeUtc))
            .Set(row => row.ClaimToken, token)
            .Set(row => row.ClaimedOnUtc, nowUtc)
            .UpdateAsync();

        if (claimedRows == 0)
            return new List<ElasticQueueItem>();

        //load back the rows owned by this worker
        var batch = await _queueItemRepository.Table
            .Where(row => candidateIds.Contains(row.Id) && row.ClaimToken == token)
            .ToListAsync();

        context.ClaimedQueueItemIds = batch.Select(row => row.Id).ToList();

        return batch;
    }
    #endregion
}
