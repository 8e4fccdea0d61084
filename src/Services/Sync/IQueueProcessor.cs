namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// Processes the due rows of the index queue.
/// </summary>
public interface IQueueProcessor
{
    Task<QueueRunResult> ProcessAsync(CancellationToken cancellationToken = default);
}
