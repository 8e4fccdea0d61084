namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// Finds differences between the catalogue and the index and queues them.
/// </summary>
public interface IReconcileService
{
    Task RunWatermarkAsync(CancellationToken cancellationToken = default);

    Task RunNightlyAsync(CancellationToken cancellationToken = default);

    Task RunFullPassAsync(CancellationToken cancellationToken);
}
