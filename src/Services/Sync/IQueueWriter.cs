using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// Writes catalogue changes into the index queue and reads its counters.
/// </summary>
public interface IQueueWriter
{
    Task EnqueueAsync(QueueItemKind kind, int entityId);

    Task EnqueueProductsAsync(IEnumerable<int> productIds);

    Task HintStaleProductsAsync(IList<int> productIds);

    Task<int> CountPendingAsync();

    Task<int> CountFailedAsync();

    Task<TimeSpan?> GetOldestPendingAgeAsync();

    Task RetryFailedAsync();

    Task<IList<ElasticQueueItem>> GetFailedAsync(int take);
}
