namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// Runs a maintenance job in the background, in a scope of its own.
/// </summary>
public interface IBackgroundJobRunner
{
    /// <summary>
    /// Starts the job unless the lock it holds while running is taken; returns whether it was started.
    /// </summary>
    Task<bool> TryStartAsync(string lockKey, string jobName, Func<IServiceProvider, CancellationToken, Task> job);
}
