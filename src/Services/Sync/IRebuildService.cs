namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// Rebuilds the index into a new generation in the background.
/// </summary>
public interface IRebuildService
{
    Task<bool> StartAsync(string reason);

    Task<RebuildState> GetStateAsync();

    Task<bool> IsRunningAsync();

    Task CancelAsync();

    /// <summary>The rebuild itself, run under the rebuild lock.</summary>
    Task RebuildAsync(string reason, TaskCompletionSource<bool> startedSignal, CancellationToken cancellationToken);
}
