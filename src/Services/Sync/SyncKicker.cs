using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync
{
    /// <summary>
    /// Default <see cref="ISyncKicker"/> implementation. Every <see cref="Kick"/> restarts a single
    /// timer ~<see cref="Debounce"/> from now, so a burst of writes (e.g. a bulk catalog import) still
    /// results in exactly one queue drain — after the burst ends.
    /// </summary>
    public class SyncKicker : ISyncKicker, IDisposable
    {
        private const int MaxKickLoopIterations = 20;
        // How many times in a row a drain may find the kick lock taken and schedule a retry.
        private const int MaxLockedOutRekicks = 15;

        private static readonly TimeSpan Debounce = TimeSpan.FromSeconds(4);
        // How long the postponement chain may last before the drain is allowed to start regardless.
        // Without this cap a steady trickle of writes (e.g. a background scheduled task touching
        // stock every few seconds) would push the debounce out indefinitely and the queue would
        // never be drained.
        private static readonly TimeSpan MaxPostponement = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan KickLockTtl = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan KickErrorLogThrottle = TimeSpan.FromMinutes(1);

        private readonly IServiceScopeFactory _serviceScopeFactory;
        private readonly object _sync = new();

        private Timer _timer;
        private DateTime? _firstKickPostedOnUtc;
        private bool _kickRunning;
        private bool _kickAgainPending;
        private bool _disposed;
        private int _consecutiveLockedOut;

        // Throttles repeated kicker-failure logging.
        private DateTime _lastKickErrorLogUtc = DateTime.MinValue;

        public SyncKicker(IServiceScopeFactory serviceScopeFactory)
        {
            _serviceScopeFactory = serviceScopeFactory;
        }

        public virtual void Kick()
        {
            try
            {
                lock (_sync)
                {
                    if (_disposed)
                        return;

                    EnsureTimerCreated();

                    // Coalesce the whole burst into ONE drain: while writes keep arriving within the
                    // debounce window the start is pushed out, but the total postponement is capped at
                    // MaxPostponement so a sustained trickle can't starve the queue forever.
                    // Once the cap is reached we just let the timer run.
                    var now = DateTime.UtcNow;
                    if (_firstKickPostedOnUtc.HasValue
                        && now - _firstKickPostedOnUtc.Value > MaxPostponement)
                    {
                        // Hard cap reached — the already-scheduled timer will run soon; don't
                        // touch it so the queue can drain.
                        return;
                    }

                    _firstKickPostedOnUtc ??= now;

                    _timer.Change(Debounce, Timeout.InfiniteTimeSpan);
                }
            }
            catch
            {
                // Kicks are an optimisation only.
            }
        }

        private void EnsureTimerCreated()
        {
            if (_timer != null)
                return;

            // Suppress ambient-context flow so the timer callback never inherits the caller's
            // scope (a request-end-disposed DbContext would otherwise win the race for the queue).
            AsyncFlowControl? flow = ExecutionContext.IsFlowSuppressed() ? null : ExecutionContext.SuppressFlow();
            try
            {
                _timer = new Timer(OnTimerFired, null, Timeout.Infinite, Timeout.Infinite);
            }
            finally
            {
                flow?.Undo();
            }
        }

        private void OnTimerFired(object _)
        {
            var runNow = false;

            try
            {
                lock (_sync)
                {
                    _firstKickPostedOnUtc = null;

                    if (_disposed)
                        return;

                    if (_kickRunning)
                    {
                        _kickAgainPending = true;
                        return;
                    }

                    _kickRunning = true;
                    _kickAgainPending = false;
                    runNow = true;
                }

                _ = Task.Run(DrainInNewScopeAsync);
            }
            catch
            {
                if (runNow)
                {
                    lock (_sync)
                        _kickRunning = false;
                }
            }
        }

        private async Task DrainInNewScopeAsync()
        {
            var kickAgain = false;

            try
            {
                for (var iteration = 0; iteration < MaxKickLoopIterations; iteration++)
                {
                    // Reset until we really observe another Kick() during this drain, so every loop
                    // check starts from "nothing" and only max-claim followups extend this drain.
                    lock (_sync)
                        _kickAgainPending = false;

                    var outcome = await DrainOnceAsync();
                    if (outcome == DrainCheckOutcome.LockedOut)
                    {
                        // Another drain holds the kick lock: retry later, but not indefinitely.
                        _consecutiveLockedOut++;
                        kickAgain = _consecutiveLockedOut <= MaxLockedOutRekicks;
                        break;
                    }

                    _consecutiveLockedOut = 0;

                    lock (_sync)
                    {
                        if (outcome != DrainCheckOutcome.MaxClaim && !_kickAgainPending)
                            break;
                    }
                }
            }
            catch
            {
                // Never let a background kick crash the process.
            }
            finally
            {
                lock (_sync)
                {
                    _kickRunning = false;

                    if (_kickAgainPending)
                    {
                        _kickAgainPending = false;
                        kickAgain = true;
                    }
                }

                if (kickAgain)
                    Kick();
            }
        }

        private async Task<DrainCheckOutcome> DrainOnceAsync()
        {
            try
            {
                await using var scope = _serviceScopeFactory.CreateAsyncScope();
                var provider = scope.ServiceProvider;

                try
                {
                    var queueProcessor = provider.GetRequiredService<IQueueProcessor>();
                    var locker = provider.GetRequiredService<Nop.Core.Caching.ILocker>();

                    QueueRunResult runResult = null;
                    var gotKickLock = await locker.PerformActionWithLockAsync(
                        ElasticDefaults.QueueLockKey,
                        KickLockTtl,
                        async () => runResult = await queueProcessor.ProcessAsync());

                    if (!gotKickLock)
                        return DrainCheckOutcome.LockedOut;

                    // A full batch means more rows are likely waiting.
                    return runResult != null && runResult.Claimed >= ElasticDefaults.QueueClaimBatchSize
                        ? DrainCheckOutcome.MaxClaim
                        : DrainCheckOutcome.Partial;
                }
                catch (Exception ex)
                {
                    await LogKickFailureIfThrottledAsync(provider, ex);
                    return DrainCheckOutcome.Partial;
                }
            }
            catch
            {
                return DrainCheckOutcome.Partial;
            }
        }

        private async Task LogKickFailureIfThrottledAsync(IServiceProvider provider, Exception exception)
        {
            try
            {
                var shouldLog = false;
                lock (_sync)
                {
                    var now = DateTime.UtcNow;
                    if (now - _lastKickErrorLogUtc >= KickErrorLogThrottle)
                    {
                        _lastKickErrorLogUtc = now;
                        shouldLog = true;
                    }
                }

                if (!shouldLog)
                    return;

                var logger = provider.GetService<ILogger>();
                if (logger != null)
                    await logger.ErrorAsync(
                        PluginLog.SystemName + ": Sync kicker drain failed — " + exception.Message,
                        exception);
            }
            catch
            {
                // Logging must never mask the original failure handling.
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
                _timer?.Dispose();
                _timer = null;
            }
        }

        private enum DrainCheckOutcome
        {
            Partial,
            MaxClaim,
            LockedOut
        }
    }
}
