/*
 * Runs one sync cycle per scheduled run: it flushes the zero-result log, starts a rebuild when the
 * index mapping version changed, drains the index queue under a shared lock, runs the watermark
 * reconcile and then starts a full reconcile in the background. Steps share state through the
 * elastic state store. The "sync.rebuild.lastFailure" entry holds time|signature|failures and
 * drives rebuild backoff. The watermark key both throttles the watermark pass and gates the full
 * pass. Static fields carry the error-log throttle, the eligible-product count cache and the
 * failure-reset flag across task instances. Each step catches its own exceptions, so a failing
 * step does not stop the steps after it.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using MelveVo.Plugin.Search.Elastic.Services.Query;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Services.Logging;
using Nop.Services.ScheduleTasks;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Search.Elastic.Services.ScheduleTasks;

/// <summary>
/// Represents a schedule task that keeps the search index in sync: automatic rebuilds, queue processing and reconcile passes
/// </summary>
public class ProcessIndexQueueTask : IScheduleTask
{
    #region Fields

    /// <summary>
    /// Lifetime of the cached eligible-product count used by the watermark cadence check.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(1);
    /// <summary>
    /// Passed to the locker as the timeout for the queue lock held during one queue pass.
    /// </summary>
    private static readonly TimeSpan QueueLockTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Base and cap for the rebuild retry delay; the delay doubles per failure up to the cap.
    /// </summary>
    private static readonly TimeSpan RebuildRetryBaseDelay = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan RebuildFailureBackoffMax = TimeSpan.FromHours(6);
    /// <summary>
    /// A stored attempt time more than this far in the future is ignored, so a clock jump backwards
    /// cannot block retries indefinitely.
    /// </summary>
    private static readonly TimeSpan RebuildClockSkewTolerance = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Holds the last watermark run time; the full reconcile does not start until this entry
    /// exists.
    /// </summary>
    private const string WatermarkKey = "sync.watermark.lastrun.utc";
    private const int QueueTimeBudgetSeconds = 25;
    /// <summary>
    /// The watermark pass runs at most every 15 minutes, and large catalogs run it only every 60
    /// minutes; 60 minutes is also the rebuild cooldown.
    /// </summary>
    private const int WatermarkMinIntervalMinutes = 15;
    private const int LongIntervalMinutes = 60;
    /// <summary>
    /// Compared with the index manager's not-serving reason; only this reason triggers an automatic
    /// rebuild.
    /// </summary>
    private const string MappingVersionReason = "mapping-version";
    /// <summary>
    /// Passed as the rebuild reason and later matched against the rebuild state, so that only
    /// rebuilds started here count toward backoff.
    /// </summary>
    private const string MappingChangedReason = "index mapping version changed (plugin update)";
    /// <summary>
    /// Ticks of the last system-log error entry; it is static so the one-per-minute throttle spans
    /// every task instance.
    /// </summary>
    private static long _lastErrorLogUtcTicks;

    /// <summary>
    /// Immutable snapshot whose reference is swapped as a whole, so a reader never sees a total
    /// paired with another run's time.
    /// </summary>
    private class EligibilityCache(int total, DateTime computedUtc)
    {
        public int Total => total;
        public DateTime ComputedUtc => computedUtc;
    }

    private static EligibilityCache _eligibilityCache;
    /// <summary>
    /// 0 means the stored failure count still has to be cleared once the index serves; 1 means it
    /// was already cleared in this process.
    /// </summary>
    private static int _rebuildFailuresReset;

    private readonly IBackgroundJobRunner _backgroundJobRunner;
    private readonly ElasticSearchSettings _elasticSearchSettings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IElasticStateStore _elasticStateStore;
    private readonly IIndexManager _indexManager;
    private readonly ILocker _locker;
    private readonly ILogger _logger;
    private readonly IProductDocumentBuilder _productDocumentBuilder;
    private readonly IQueueProcessor _queueProcessor;
    private readonly IRebuildService _rebuildService;
    private readonly IReconcileService _reconcileService;
    private readonly IZeroResultLog _zeroResultLog;

    #endregion

    #region Ctor

    public ProcessIndexQueueTask(IBackgroundJobRunner backgroundJobRunner,
        ElasticSearchSettings elasticSearchSettings,
        ZENDATRALogger zendatraLogger,
        IElasticStateStore elasticStateStore,
        IIndexManager indexManager,
        ILocker locker,
        ILogger logger,
        IProductDocumentBuilder productDocumentBuilder,
        IQueueProcessor queueProcessor,
        IRebuildService rebuildService,
        IReconcileService reconcileService,
        IZeroResultLog zeroResultLog)
    {
        _backgroundJobRunner = backgroundJobRunner;
        _elasticSearchSettings = elasticSearchSettings;
        _zendatraLogger = zendatraLogger;
        _elasticStateStore = elasticStateStore;
        _indexManager = indexManager;
        _locker = locker;
        _logger = logger;
        _productDocumentBuilder = productDocumentBuilder;
        _queueProcessor = queueProcessor;
        _rebuildService = rebuildService;
        _reconcileService = reconcileService;
        _zeroResultLog = zeroResultLog;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Writes a debug message to the plugin log when debug info is enabled
    /// </summary>
    private async Task TraceAsync(string message)
    {
        if (_elasticSearchSettings.showDebugInfo)
            await _zendatraLogger.LogMessageAsync("ProcessIndexQueueTask: " + message);
    }

    /// <summary>
    /// Logs an error; the system log gets at most one entry per minute
    /// </summary>
    private async Task LogErrorAsync(string message, Exception exception)
    {
        // Any exception while logging is swallowed so error reporting can never break the task.
        try
        {
            if (_elasticSearchSettings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"ProcessIndexQueueTask: {message}{Environment.NewLine}{exception}");

            var nowTicks = DateTime.UtcNow.Ticks;
            var lastTicks = Interlocked.Read(ref _lastErrorLogUtcTicks);
            // Skips when the last entry is under a minute old. The CompareExchange lets only one
            // of several concurrent callers claim the slot. For example, with the last entry at
            // 10:00:00, a call at 10:00:59 returns without logging.
            if (nowTicks - lastTicks < TimeSpan.TicksPerMinute || Interlocked.CompareExchange(ref _lastErrorLogUtcTicks, nowTicks, lastTicks) != lastTicks)
                return;

            await _logger.ErrorAsync($"{PluginLog.SystemName}: {message}: {exception.Message}", exception);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Gets the signature of the index alias and the configured cluster endpoint
    /// </summary>
    private string GetElasticSignature()
    {
        // The endpoint is lowercased and hashed, and only the first 8 bytes (16 hex chars) are
        // kept. Changing the cluster or the alias therefore yields a new signature, and stored
        // failures for the old target stop applying.
        var endpoint = (_elasticSearchSettings.ServerUrls ?? string.Empty) + "|" + (_elasticSearchSettings.CloudId ?? string.Empty);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(endpoint.Trim().ToLowerInvariant()));
        return _indexManager.GetAliasName() + ":" + Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }

    /// <summary>
    /// Checks whether the next attempt is still within the backoff delay; a timestamp too far in the future does not block it
    /// </summary>
    private static bool IsWithinBackoff(DateTime lastAttemptUtc, TimeSpan delay, DateTime utcNow)
    {
        // Example with a 5-minute delay: a last attempt 3 minutes ahead returns false, one 1
        // minute ahead returns true, and one 4 minutes ago returns true.
        if (lastAttemptUtc - utcNow > RebuildClockSkewTolerance)
            return false;

        return utcNow - lastAttemptUtc < delay;
    }

    /// <summary>
    /// Parses the stored rebuild attempt value: time|signature|failures
    /// </summary>
    private static (DateTime? attemptUtc, string signature, int failures) ParseRebuildFailureValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return (null, null, 0);

        // The first '|' ends the date and the last '|' precedes the failure count. For example,
        // "T|alias:ab12|3" yields signature "alias:ab12" and failures 3.
        var separatorIndex = value.IndexOf('|');
        var datePart = separatorIndex < 0 ? value : value.Substring(0, separatorIndex);
        var signature = separatorIndex < 0 ? null : value.Substring(separatorIndex + 1);
        var failures = 0;
        var lastSeparatorIndex = signature?.LastIndexOf('|') ?? -1;
        // NumberStyles.None accepts digits only. A non-numeric tail stays part of the signature
        // and failures stays 0.
        if (lastSeparatorIndex >= 0 && int.TryParse(signature.Substring(lastSeparatorIndex + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var parsedFailures))
        {
            failures = parsedFailures;
            signature = signature.Substring(0, lastSeparatorIndex);
        }

        // An unparseable date returns a null time, and callers treat a null time as no stored
        // attempt.
        if (!DateTime.TryParse(datePart, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var attemptUtc))
            return (null, signature, failures);

        return (attemptUtc, signature, failures);
    }

    /// <summary>
    /// Builds the stored rebuild attempt value: time|signature|failures
    /// </summary>
    private static string BuildRebuildFailureValue(DateTime attemptUtc, string signature, int failures)
    {
        // The round-trip "o" format lets ParseRebuildFailureValue read the time back unchanged.
        // Failures are clamped to 0..1000.
        return attemptUtc.ToString("o", CultureInfo.InvariantCulture) + "|" + signature + "|" + Math.Clamp(failures, 0, 1000).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Gets the retry delay by failure count: 5m, 10m, 20m, capped at 6h.
    /// </summary>
    private static TimeSpan GetRebuildRetryDelay(int failures)
    {
        // failures 1 gives 5m, 3 gives 20m and 7 gives 320m, while 8 would give 640m and is capped
        // at 360m. The shift is clamped at 16, which keeps the long shift far from overflow.
        var shift = Math.Clamp(failures - 1, 0, 16);
        var exponential = RebuildRetryBaseDelay.Ticks << shift;
        var capped = Math.Min(exponential, RebuildFailureBackoffMax.Ticks);
        return TimeSpan.FromTicks(capped);
    }

    /// <summary>
    /// Gets the retry start time, delay and failure count from the state of the last mapping-change rebuild.
    /// </summary>
    private async Task<(DateTime attemptUtc, TimeSpan delay, int failures)> GetRebuildRetryStateAsync(DateTime attemptUtc, int failures)
    {
        var cooldown = TimeSpan.FromMinutes(LongIntervalMinutes);

        var rebuildState = await _rebuildService.GetStateAsync();
        // The rebuild state only counts when it carries this task's reason and finished after the
        // stored attempt. Otherwise the rebuild is still running or is unrelated, and the stored
        // attempt time plus the one-hour cooldown applies.
        if (rebuildState != null
            && string.Equals(rebuildState.Reason, MappingChangedReason, StringComparison.Ordinal)
            && rebuildState.FinishedOnUtc.HasValue
            && rebuildState.FinishedOnUtc.Value > attemptUtc)
        {
            var completedUtc = rebuildState.FinishedOnUtc.Value;

            // Failed adds one failure with exponential delay, Cancelled keeps the count with the
            // cooldown, and any other finish resets the count to 0. Backoff is measured from the
            // finish time.
            if (rebuildState.Status == RebuildStatus.Failed)
            {
                var nextFailures = Math.Min(failures, 1000) + 1;
                return (completedUtc, GetRebuildRetryDelay(nextFailures), nextFailures);
            }

            if (rebuildState.Status == RebuildStatus.Cancelled)
                return (completedUtc, cooldown, failures);

            return (completedUtc, cooldown, 0);
        }

        return (attemptUtc, cooldown, failures);
    }

    /// <summary>
    /// Clears the stored failure count once after the index is serving again
    /// </summary>
    private async Task ResetRebuildFailuresOnceAsync()
    {
        if (Volatile.Read(ref _rebuildFailuresReset) != 0)
            return;

        var failureEntry = ParseRebuildFailureValue(await _elasticStateStore.GetAsync("sync.rebuild.lastFailure"));
        // Only an entry with a positive count is rewritten; its time and signature are kept so
        // backoff timing is unchanged.
        if (failureEntry.attemptUtc.HasValue && failureEntry.failures > 0)
            await _elasticStateStore.SetAsync("sync.rebuild.lastFailure", BuildRebuildFailureValue(failureEntry.attemptUtc.Value, failureEntry.signature, 0));

        Volatile.Write(ref _rebuildFailuresReset, 1);
    }

    /// <summary>
    /// Gets the expected number of indexed products from the running rebuild or from a cached count.
    /// </summary>
    private async Task<int> GetExpectedProductCountAsync()
    {
        var state = await _rebuildService.GetStateAsync();
        // A rebuild's known total is preferred over counting products.
        if (state?.Total > 0)
            return state.Total;

        var utcNow = DateTime.UtcNow;
        var eligibilityCache = _eligibilityCache;
        // The cache is used only when its time is not in the future and is under an hour old.
        if (eligibilityCache != null && utcNow >= eligibilityCache.ComputedUtc && utcNow - eligibilityCache.ComputedUtc < CacheTtl)
            return eligibilityCache.Total;

        try
        {
            var total = await _productDocumentBuilder.CountEligibleProductsAsync();
            _eligibilityCache = new EligibilityCache(total, utcNow);
            return total;
        }
        catch (Exception exception)
        {
            await TraceAsync($"GetExpectedProductCountAsync failed: {exception.Message}");
            // A failed count returns 0, which the watermark check treats as a small catalog, so
            // the pass keeps the 15-minute cadence.
            return 0;
        }
    }

    /// <summary>
    /// Starts a rebuild when the index mapping version changed, with backoff after failed attempts.
    /// </summary>
    private async Task ProcessRebuildAsync()
    {
        if (!_elasticSearchSettings.AutoRebuild)
            return;

        try
        {
            var reason = await _indexManager.GetNotServingReasonAsync();
            // A null reason means the index is serving, so earlier failures are cleared once and
            // nothing else is done.
            if (reason == null)
            {
                await ResetRebuildFailuresOnceAsync();
                return;
            }

            // Any other not-serving reason is not handled here.
            if (!string.Equals(reason, MappingVersionReason, StringComparison.Ordinal))
                return;

            // Re-arms the one-time reset so the failure count is cleared after this rebuild
            // eventually leaves the index serving.
            Volatile.Write(ref _rebuildFailuresReset, 0);
            var isRunning = await _rebuildService.IsRunningAsync();
            if (isRunning)
                return;

            var attemptUtc = DateTime.UtcNow;

            var signature = GetElasticSignature();

            var failureValue = await _elasticStateStore.GetAsync("sync.rebuild.lastFailure");
            var failureEntry = ParseRebuildFailureValue(failureValue);
            var failures = 0;

            // Stored failures apply only to the same alias and endpoint; for a new signature the
            // count starts at 0.
            if (failureEntry.attemptUtc.HasValue && string.Equals(failureEntry.signature, signature, StringComparison.Ordinal))
            {
                var retryState = await GetRebuildRetryStateAsync(failureEntry.attemptUtc.Value, failureEntry.failures);
                if (IsWithinBackoff(retryState.attemptUtc, retryState.delay, attemptUtc))
                    return;

                failures = retryState.failures;
            }

            // The attempt is recorded before StartAsync, so even a start that throws or returns
            // false is backed off on the next run.
            await _elasticStateStore.SetAsync("sync.rebuild.lastFailure", BuildRebuildFailureValue(attemptUtc, signature, failures));

            var started = await _rebuildService.StartAsync(MappingChangedReason);
            if (started)
            {
                var failureText = failures > 0 ? $" after {(failures + 1).ToString(CultureInfo.InvariantCulture)} failures" : string.Empty;
                await _logger.InformationAsync($"{PluginLog.SystemName} rebuild started{failureText}: index mapping version changed");
            }
            else
                await TraceAsync("ProcessRebuildAsync: rebuild was not started");
        }
        catch (Exception exception)
        {
            await LogErrorAsync("ProcessRebuildAsync failed", exception);
        }
    }

    /// <summary>
    /// Processes the index queue in passes while full batches are claimed and the time budget allows.
    /// </summary>
    private async Task ProcessIndexQueueAsync()
    {
        // One stopwatch spans all passes to enforce the 25-second budget.
        var stopwatch = Stopwatch.StartNew();
        var passes = 0;

        try
        {
            while (true)
            {
                QueueRunResult result = null;
                // The lock is held for a single ProcessAsync call only, so other processes can
                // interleave between passes.
                var acquired = await _locker.PerformActionWithLockAsync(ElasticDefaults.QueueLockKey, QueueLockTimeout, async () =>
                {
                    result = await _queueProcessor.ProcessAsync();
                });

                if (!acquired)
                {
                    await TraceAsync(passes != 0
                        ? $"Index queue lock is held by another process, stopped after {passes} passes"
                        : "Index queue lock is held by another process, skipped");
                    break;
                }

                passes++;
                if (result != null && (result.Claimed > 0 || result.RebuildStarted))
                    await TraceAsync($"Pass {passes}: {result.Message}");

                // A batch smaller than the claim size means the queue is drained. The budget is
                // checked after a pass, so the last pass may run past 25 seconds.
                if (result == null || result.Claimed < ElasticDefaults.QueueClaimBatchSize || stopwatch.Elapsed >= TimeSpan.FromSeconds(QueueTimeBudgetSeconds))
                    break;
            }
        }
        catch (Exception exception)
        {
            await LogErrorAsync("ProcessIndexQueueAsync failed", exception);
        }
    }

    /// <summary>
    /// Runs the watermark reconcile pass every 15 minutes; catalogs above 100000 products only every hour.
    /// </summary>
    private async Task ProcessWatermarkReconcileAsync()
    {
        try
        {
            var utcNow = DateTime.UtcNow;

            var watermarkValue = await _elasticStateStore.GetDateAsync(WatermarkKey);
            // A missing watermark or one in the future skips the throttle, so the pass runs now
            // and overwrites it.
            if (watermarkValue.HasValue && watermarkValue.Value <= utcNow)
            {
                var elapsed = utcNow - watermarkValue.Value;
                if (elapsed < TimeSpan.FromMinutes(WatermarkMinIntervalMinutes))
                    return;

                // The product count is only fetched when the elapsed time is between 15 and 60
                // minutes, which avoids counting on most runs.
                if (elapsed < TimeSpan.FromMinutes(LongIntervalMinutes) && await GetExpectedProductCountAsync() > ElasticDefaults.LargeCatalogProducts)
                    return;
            }

            // The watermark is written before the pass runs, so a failing pass is not retried
            // until the next interval.
            await _elasticStateStore.SetDateAsync(WatermarkKey, utcNow);
            await _reconcileService.RunWatermarkAsync();
            await TraceAsync("Watermark reconcile pass completed");
        }
        catch (Exception exception)
        {
            await LogErrorAsync("ProcessWatermarkReconcileAsync failed", exception);
        }
    }

    /// <summary>
    /// Starts a full reconcile pass in the background when it is due and the index is serving.
    /// </summary>
    private async Task CheckReconcileQueueAsync()
    {
        try
        {
            var watermark = await _elasticStateStore.GetAsync(WatermarkKey);
            // No full pass happens until the watermark pass has run at least once.
            if (string.IsNullOrEmpty(watermark))
                return;

            var (intervalValue, lastRunUtc) = FullReconcileState.Parse(await _elasticStateStore.GetAsync(ReconcileService.FullPassStateKey));
            // Uses IsWithinBackoff so a last-run time far in the future does not suppress the full
            // pass.
            if (intervalValue > 0 && lastRunUtc.HasValue && IsWithinBackoff(lastRunUtc.Value, FullReconcileState.ToInterval(intervalValue), DateTime.UtcNow))
                return;

            var isRunning = await _rebuildService.IsRunningAsync();
            if (isRunning || !await _indexManager.IsServingAsync())
                return;

            // The pass runs in the background under the reconcile lock key and resolves
            // IReconcileService from the services the runner supplies, so it does not depend on
            // this task's dependencies.
            var started = await _backgroundJobRunner.TryStartAsync(
                ElasticDefaults.ReconcileLockKey,
                "Reconcile full-index pass",
                (services, cancellationToken) => services.GetRequiredService<IReconcileService>().RunFullPassAsync(cancellationToken));

            if (started)
            {
                var intervalText = intervalValue > 0 ? $" (interval {intervalValue.ToString(CultureInfo.InvariantCulture)})" : string.Empty;
                await TraceAsync($"Full reconcile started{intervalText}");
            }
        }
        catch (Exception exception)
        {
            await LogErrorAsync("CheckReconcileQueueAsync failed", exception);
        }
    }

    /// <summary>
    /// Flushes the buffered zero-result search log.
    /// </summary>
    private async Task FlushZeroResultLogAsync()
    {
        try
        {
            await _zeroResultLog.FlushAsync();
        }
        catch (Exception exception)
        {
            await LogErrorAsync("FlushTraceCountersMaybeAsync failed", exception);
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Executes a task
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    public virtual async Task ExecuteAsync()
    {
        // When search is disabled, the task does nothing, including the log flush.
        if (!_elasticSearchSettings.Enabled)
            return;

        await FlushZeroResultLogAsync();
        // The rebuild check comes before queue processing, and the watermark pass comes before the
        // full-pass check so that its watermark exists. Each step handles its own errors, so all
        // steps run in order.
        await ProcessRebuildAsync();
        await ProcessIndexQueueAsync();
        await ProcessWatermarkReconcileAsync();
        await CheckReconcileQueueAsync();
    }

    #endregion
}
