using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class QueueProcessor : IQueueProcessor
{
    private async Task UpsertDocStateAsync(int productId, string hash, DateTime nowUtc)
    {
        var inLang = await UpdateDocStateAsync(productId, hash, nowUtc);
        if (inLang > 0)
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
            inLang = await UpdateDocStateAsync(productId, hash, nowUtc);
            if (inLang == 0)
                throw;
        }
    }
}
