using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Services.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Search.Elastic.Infrastructure.EventConsumers
{
    /// <summary>
    /// Shared plumbing for nop consumers that map source events to queue rows.
    /// Keeps exception handling consistent: a failure inside the consumer must
    /// never break the originating nop write, so all work is wrapped here and
    /// surfaces via <see cref="ILogger"/> rather than rethrowing to the caller.
    /// </summary>
    public abstract class SyncEventConsumerBase
    {
        /// <summary>Debounces repeated failures (DB outage, bad queue wiring)
        /// so a sustained fault cannot flood the nop log, which has no dedupe
        /// of its own.</summary>
        private static long _lastFailureLogTicks;
        private const long FailureLogDebounceTicks = TimeSpan.TicksPerMinute;

        protected readonly ElasticSearchSettings _elasticSearchSettings;
        protected readonly ZENDATRALogger _zendatraLogger;
        protected readonly ILogger _logger;

        protected SyncEventConsumerBase(
            ElasticSearchSettings elasticSearchSettings,
            ZENDATRALogger zendatraLogger,
            ILogger logger)
        {
            _elasticSearchSettings = elasticSearchSettings;
            _zendatraLogger = zendatraLogger;
            _logger = logger;
        }

        private async Task LogEnqueueFailureAsync(string description, Exception exc)
        {
            try
            {
                if (_elasticSearchSettings.showDebugInfo)
                    await _zendatraLogger.LogMessageAsync($"Failed queue enqueue: {description}{Environment.NewLine}{exc}");

                // Debounce the nop log: a sustained queue/DB outage must not
                // stack identical errors (log spam, I/O pressure). Interlocked
                // keeps the debounce correct under concurrent consumer invocations.
                var now = DateTime.UtcNow.Ticks;
                var last = Interlocked.Read(in _lastFailureLogTicks);
                if (now - last >= FailureLogDebounceTicks
                    && Interlocked.CompareExchange(ref _lastFailureLogTicks, now, last) == last)
                {
                    await _logger.ErrorAsync(
                        $"{PluginLog.SystemName}: Failed queue enqueue: {description}: {exc.Message}." + " Further identical errors for 1 min are suppressed from the log view; see logs/ElasticLog/ for details.",
                        exc);
                }
            }
            catch
            {
                // If the logger itself is unhealthy we must not cascade.
            }
        }

        /// <summary>
        /// Wraps a queue-write action so an exception inside the consumer does
        /// not propagate back to nop and cancel the transaction that fired the
        /// event. Errors are logged at Error level via nop's <see cref="ILogger"/>;
        /// successful enqueues are recorded only when debug logging is enabled.
        /// </summary>
        protected virtual async Task RunSafeAsync(string description, Func<Task> action)
        {
            if (!_elasticSearchSettings.Enabled)
                return;

            try
            {
                using (new System.Transactions.TransactionScope(
                    System.Transactions.TransactionScopeOption.Suppress,
                    System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
                {
                    await action();
                }

                if (_elasticSearchSettings.showDebugInfo)
                    await _zendatraLogger.LogMessageAsync($"Queued: {description}");
            }
            catch (Exception exc)
            {
                await LogEnqueueFailureAsync(description, exc);
            }
        }

        /// <summary>
        /// Central enqueue helper keeping the guard (id > 0) and label format
        /// consistent across every consumer.
        /// </summary>
        protected virtual Task EnqueueAsync(IQueueWriter queueWriter, QueueItemKind kind, int entityId, string source)
        {
            if (entityId <= 0)
                return Task.CompletedTask;

            return RunSafeAsync($"{source} -> {kind} {entityId}", () => queueWriter.EnqueueAsync(kind, entityId));
        }
    }
}
