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
    /// Sends a batch and records the outcome for its queue items
    /// </summary>
    /// <param name="context">Processing context</param>
    /// <param name="batch">Identifiers of the queue items in the batch</param>
    /// <param name="saved">Whether the batch state has to be saved</param>
    /// <returns>True when the request returned no response</returns>
    private async Task<bool> ProcessBatchAsync(ProcessingContext context, IList<int> batch, bool saved)
    {
        string response;
        try
        {
            response = await ExecuteBulkRequestAsync(context.BulkPayload);
        }
        catch (Exception exception)
        {
            var error = string.Concat("Queue processing failed: ", exception.Message);

            foreach (var id in batch)
                context.ItemResults[id] = new QueueItemResult(error, true);

            context.FirstError ??= error;

            if (saved)
                await SaveBatchStateAsync(batch);

            return false;
        }

        if (response == null)
            return true;

        if (saved)
            await SaveBatchStateAsync(batch);

        context.LastResponse = response;
        context.ProcessedQueueItemIds.UnionWith(batch);

        return false;
    }

    /// <summary>
    /// Reclaim stale claims so crashed nodes do not block the queue forever
    /// </summary>
    /// <param name="context">Processing context</param>
    /// <returns>The data to process</returns>
    private async Task<IList<ElasticQueueItem>> GetQueueItemsAsync(ProcessingContext context)
    {
        var token = context.ClaimToken;
        var nowUtc = context.NowUtc;
        var reclaimBeforeUtc = nowUtc.AddMinutes(-5);
        var pending = NodeIndexingQueueItemStatus.Pending;

        //select a small candidate window first
        var candidatesQuery = _queueRepository.Table
            .Where(row => row.Status == pending &&
                row.NotBeforeUtc <= nowUtc &&
                    (row.ClaimToken == null || row.ClaimedOnUtc == null || row.ClaimedOnUtc < reclaimBeforeUtc))
            .OrderBy(row => row.NotBeforeUtc)
            .ThenBy(row => row.Id)
            .Select(row => row.Id);

        var candidateIds = await candidatesQuery
            .Take(500)
            .ToListAsync();

        if (!candidateIds.Any())
            return new List<ElasticQueueItem>();

        context.CandidateIds = candidateIds;

        //claim the candidate queue items
        var claimedRows = await GetTable(_queueRepository)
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
        var batch = await _queueRepository.Table
            .Where(row => candidateIds.Contains(row.Id) && row.ClaimToken == token)
            .ToListAsync();

        context.ClaimedQueueItemIds = batch.Select(row => row.Id).ToList();

        return batch;
    }
    #endregion
}
