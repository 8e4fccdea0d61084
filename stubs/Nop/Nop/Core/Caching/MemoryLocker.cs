// Stand-in for nopCommerce: written from how the plug-in calls it. An in-process locker: its locks live in the memory
// of the running program (one instance per process), so they hold across requests and scopes and lapse at their expiry.
using System.Collections.Concurrent;

namespace Nop.Core.Caching;

public class MemoryLocker : ILocker
{
    private sealed class Lease
    {
        public DateTime ExpiresUtc;
        public CancellationTokenSource Cancellation;
    }

    private readonly ConcurrentDictionary<string, Lease> _leases = new();

    private Lease TryAcquire(string key, TimeSpan expirationTime)
    {
        var lease = new Lease { ExpiresUtc = DateTime.UtcNow + expirationTime, Cancellation = new CancellationTokenSource() };
        while (true)
        {
            if (_leases.TryAdd(key, lease))
                return lease;
            if (_leases.TryGetValue(key, out var current) && current.ExpiresUtc > DateTime.UtcNow)
                return null;
            if (current != null)
                _leases.TryRemove(new KeyValuePair<string, Lease>(key, current));
        }
    }

    private void Release(string key, Lease lease) => _leases.TryRemove(new KeyValuePair<string, Lease>(key, lease));

    public async Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action)
    {
        var lease = TryAcquire(resource, expirationTime);
        if (lease == null)
            return false;
        try
        {
            await action();
            return true;
        }
        finally
        {
            Release(resource, lease);
        }
    }

    public async Task RunWithHeartbeatAsync(string key, TimeSpan expirationTime, TimeSpan heartbeatInterval, Func<CancellationToken, Task> action)
    {
        var lease = TryAcquire(key, expirationTime);
        if (lease == null)
            return;
        using var heartbeat = new Timer(_ => lease.ExpiresUtc = DateTime.UtcNow + expirationTime, null, heartbeatInterval, heartbeatInterval);
        try
        {
            await action(lease.Cancellation.Token);
        }
        finally
        {
            Release(key, lease);
        }
    }

    public Task CancelTaskAsync(string key, TimeSpan expirationTime)
    {
        if (_leases.TryGetValue(key, out var lease))
            lease.Cancellation.Cancel();
        return Task.CompletedTask;
    }

    public Task<bool> IsTaskRunningAsync(string key)
        => Task.FromResult(_leases.TryGetValue(key, out var lease) && lease.ExpiresUtc > DateTime.UtcNow);
}
