/*
 * Writes one product's doc-state row by updating first and inserting only when nothing was
 * updated. If the insert throws, a second update is tried, and the exception is rethrown only when
 * that update also changes nothing.
 */
using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class QueueProcessor : IQueueProcessor
{
    private async Task UpsertDocStateAsync(int productId, string hash, DateTime nowUtc)
    {
        var updated = await UpdateDocStateAsync(productId, hash, nowUtc);
        if (updated > 0)
            return;

        try
        {
            await _docStateRepository.InsertAsync(new ElasticDocState
            {
                ProductId = productId,
                DocHash = hash,
                IndexedOnUtc = nowUtc
            }, false);
        }
        catch (Exception)
        {
            updated = await UpdateDocStateAsync(productId, hash, nowUtc);
            if (updated == 0)
                throw;
        }
    }
}
