/*
 * Handles the bookkeeping around a product sync: freeing queue-row claims and recording the
 * document hash each product was last indexed with. ApplyOperationsAsync receives the operations
 * the bulk request accepted, together with the doc-state rows already loaded for those products.
 * It turns deletions into doc-state deletes and indexed documents into updates or inserts.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using LinqToDB;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class QueueProcessor : IQueueProcessor
{
    private async Task ReleaseClaimsAsync(string token, IEnumerable<int> claimedIds)
    {
        // Ids go in chunks of 500 to bound the IN list. A row is only cleared while it still holds
        // this token, so a row claimed under another token keeps its claim.
        foreach (var chunk in claimedIds.Chunk(500))
        {
            await GetFreshTable<ElasticQueueItem>(_queueItemRepository)
                .Where(row => chunk.Contains(row.Id) && row.ClaimToken == token)
                .Set(row => row.ClaimToken, (string?)null)
                .Set(row => row.ClaimedOnUtc, (DateTime?)null)
                .UpdateAsync();
        }
    }

    private async Task ApplyOperationsAsync(IList<Operation> applied, IDictionary<int, MelveVo.Plugin.Search.Elastic.Domain.ElasticDocState> states, DateTime nowUtc)
    {
        var deletedIds = applied.Where(operation => operation.Deleted).Select(operation => operation.ProductId).ToArray();
        if (deletedIds.Any())
            await _docStateRepository.DeleteAsync(docState => deletedIds.Contains(docState.ProductId));

        var docStatesForUpdate = new List<ElasticDocState>();
        var docStatesForInsert = new List<ElasticDocState>();

        foreach (var operation in applied.Where(operation => !operation.Deleted))
        {
            // Such operations get no doc-state row, so the product has no stored hash to match and
            // is sent again on the next sync.
            if (string.IsNullOrEmpty(operation.DocHash) || operation.DocHash.Length > 64)
                continue;

            if (states.TryGetValue(operation.ProductId, out var state))
            {
                // The existing entity from the caller's states dictionary is changed in place and
                // then saved as an update.
                state.DocHash = operation.DocHash;
                state.IndexedOnUtc = nowUtc;
                docStatesForUpdate.Add(state);
                continue;
            }

            docStatesForInsert.Add(new ElasticDocState
            {
                ProductId = operation.ProductId,
                DocHash = operation.DocHash!,
                IndexedOnUtc = nowUtc
            });
        }

        if (docStatesForUpdate.Any())
            await _docStateRepository.UpdateAsync(docStatesForUpdate, publishEvent: false);

        if (docStatesForInsert.Any())
        {
            // If the bulk insert throws for any reason, each new state is retried one at a time
            // through UpsertDocStateAsync. That method updates an existing row or inserts one.
            var bulkInsertSucceeded = true;
            try
            {
                await _docStateRepository.InsertAsync(docStatesForInsert, false);
            }
            catch
            {
                bulkInsertSucceeded = false;
            }

            if (!bulkInsertSucceeded)
                foreach (var state in docStatesForInsert)
                    await UpsertDocStateAsync(state.ProductId, state.DocHash, nowUtc);
        }
    }
}
