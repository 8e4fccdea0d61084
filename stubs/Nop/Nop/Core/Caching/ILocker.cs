// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Caching;

/// <summary>
/// Named locks that hold across requests until they are released or expire.
/// </summary>
public interface ILocker
{
    /// <summary>Runs the action when the lock is free, holding it meanwhile; false when it was taken.</summary>
    Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action);

    /// <summary>Runs a long task holding the lock, renewed every heartbeat; <see cref="CancelTaskAsync"/> cancels its token.</summary>
    Task RunWithHeartbeatAsync(string key, TimeSpan expirationTime, TimeSpan heartbeatInterval, Func<CancellationToken, Task> action);

    Task CancelTaskAsync(string key, TimeSpan expirationTime);

    Task<bool> IsTaskRunningAsync(string key);
}
