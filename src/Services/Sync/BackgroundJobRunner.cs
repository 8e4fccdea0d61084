/*
 * Starts a maintenance job in the background and returns at once, saying only whether it was
 * queued. TryStartAsync checks an optional lock key, then queues RunAsync on the thread pool
 * without the caller's execution context. RunAsync runs the job inside its own async service
 * scope, with no cancellation, and logs its duration or failure through services resolved from
 * that scope. Debug messages are written only when showDebugInfo is set, and each logging path
 * swallows its own exceptions.
 */
using MelveVo.Plugin.Search.Elastic.Logger;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Logging;
using System.Diagnostics;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public class BackgroundJobRunner : IBackgroundJobRunner
{
    private const string LogPrefix = "Maintenance job";

    private readonly ElasticSearchSettings _settings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly ILocker _locker;
    private readonly ILogger _logger;
    private readonly IServiceScopeFactory _serviceScopeFactory;

    public BackgroundJobRunner(
        ElasticSearchSettings settings,
        ZENDATRALogger zendatraLogger,
        ILocker locker,
        ILogger logger,
        IServiceScopeFactory serviceScopeFactory)
    {
        _settings             = settings;
        _zendatraLogger            = zendatraLogger;
        _locker               = locker;
        _logger               = logger;
        _serviceScopeFactory  = serviceScopeFactory;
    }

    public async Task<bool> TryStartAsync(
        string                                              lockKey,
        string                                              jobName,
        Func<IServiceProvider, CancellationToken, Task> job)
    {
        ArgumentNullException.ThrowIfNull(job);

        // Null or blank names fall back to the prefix; other names are trimmed before going into
        // every message.
        jobName = string.IsNullOrWhiteSpace(jobName) ? LogPrefix : jobName.Trim();

        try
        {
            // A null or empty key skips the check, so the job is queued. This only asks the locker
            // whether a task is running; nothing in this method takes the lock.
            if (!string.IsNullOrEmpty(lockKey) && await _locker.IsTaskRunningAsync(lockKey))
            {
                await LogAsync($"{LogPrefix} {jobName} was not started because another instance is already running.");
                return false;
            }

            var serviceScopeFactory = _serviceScopeFactory;
            // SuppressFlow throws InvalidOperationException when flow is already suppressed, hence
            // the branch; either way the queued work starts without the caller's AsyncLocal state.
            if (ExecutionContext.IsFlowSuppressed())
            {
                _ = Task.Run(() => RunAsync(serviceScopeFactory, jobName, job));
            }
            else
            {
                // Disposing the flow control restores flow on this same thread, which holds
                // because nothing inside is awaited.
                using (ExecutionContext.SuppressFlow())
                {
                    _ = Task.Run(() => RunAsync(serviceScopeFactory, jobName, job));
                }
            }

            // True means queued, not finished; the job's outcome is reported only through its own
            // logging.
            await LogAsync($"{LogPrefix} {jobName} accepted.");
            return true;
        }
        catch (Exception ex)
        {
            // Failures from the locker or the debug logger end up here and are logged, not
            // rethrown.
            await _logger.ErrorAsync(
                $"{LogPrefix} {jobName} could not be started: {ex.Message}",
                ex,
                null);

            return false;
        }
    }

    private async Task LogAsync(string message)
    {
        if (!_settings.showDebugInfo)
            return;

        await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Resolves settings and logger from the job's scope rather than using the runner's fields; a
    /// missing registration silently skips the message.
    /// </summary>
    private static async Task LogAsync(IServiceProvider serviceProvider, string message)
    {
        try
        {
            var settings = serviceProvider.GetService<ElasticSearchSettings>();
            if (settings == null || !settings.showDebugInfo)
                return;

            var zendatraLogger = serviceProvider.GetService<ZENDATRALogger>();
            if (zendatraLogger == null)
                return;

            await zendatraLogger.LogMessageAsync(message);
        }
        catch
        {
            // Logging must never break the background job.
        }
    }

    /// <summary>
    /// The debug log gets the full exception text, while ILogger gets the message plus the
    /// exception object.
    /// </summary>
    private static async Task LogExceptionAsync(
        IServiceProvider serviceProvider,
        string jobName,
        Exception exception)
    {
        try
        {
            await LogAsync(serviceProvider, $"{LogPrefix} {jobName} failed: {exception}");

            var logger = serviceProvider.GetService<ILogger>();
            if (logger != null)
            {
                await logger.ErrorAsync(
                    $"{LogPrefix} {jobName} failed: {exception.Message}",
                    exception,
                    null);
            }
        }
        catch
        {
            // Logging must never break the background job.
        }
    }

    private static async Task RunAsync(
        IServiceScopeFactory serviceScopeFactory,
        string jobName,
        Func<IServiceProvider, CancellationToken, Task> job)
    {
        // Started before the scope is created, so the reported duration includes scope setup.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            await using var scope = serviceScopeFactory.CreateAsyncScope();
            var serviceProvider = scope.ServiceProvider;

            try
            {
                // CancellationToken.None means the runner gives the job no way to be cancelled.
                await job(serviceProvider, CancellationToken.None);

                await LogAsync(
                    serviceProvider,
                    $"{LogPrefix} {jobName} completed. Duration: {stopwatch.Elapsed.TotalSeconds.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)} seconds.");
            }
            catch (Exception ex)
            {
                await LogExceptionAsync(serviceProvider, jobName, ex);
            }
        }
        catch (Exception ex)
        {
            // Reached when creating or disposing the scope fails; a fresh scope is made only to
            // log the error.
            try
            {
                await using var scope = serviceScopeFactory.CreateAsyncScope();
                await LogExceptionAsync(scope.ServiceProvider, jobName, ex);
            }
            catch
            {
                // Logging must never break the background job.
            }
        }
    }
}
