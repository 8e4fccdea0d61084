/*
 * Holds admin POST actions bound to the Configure action name, each chosen by a named form button,
 * plus a GET endpoint that returns rebuild status as JSON. Each POST action wraps its work in
 * try/catch, reports results through notifications and ends with a redirect to the configure page,
 * so failures appear as messages instead of error pages. Rebuild, rollback and reconcile first
 * check that the engine client is configured or that no rebuild is running. Stats refresh and
 * reconcile run as background jobs keyed by lock keys, and the queue is processed under a lock, so
 * a request made while the same work is running gets a warning instead.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Models;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using MelveVo.Plugin.Search.Elastic.Services.Sync;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

using Nop.Core.Caching;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Search.Elastic.Controllers;

public partial class ElasticSearchSettingsController : BaseAdminController
{
    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("rebuild")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Rebuild()
    {
        try
        {
            if (!_engineClient.IsConfigured)
            {
                await DisplayFormattedErrorMessageAsync("elasticsearch.ErrorSettings");
                return RedirectToConfigure();
            }

            // StartAsync returns false when it does not start; this action reports that case as a
            // rebuild already running.
            var started = await _rebuildService.StartAsync("Manual");
            if (started)
            {
                await NotifySuccessAsync("elasticsearch.rebuild.Started");
            }
            else
            {
                await ShowWarningAsync("elasticsearch.rebuild.AlreadyRunning");
            }
        }
        catch (Exception exception)
        {
            await LogExceptionAsync("elasticsearch.rebuild.StartFailed", exception);
        }

        return RedirectToConfigure();
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("cancelrebuild")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> CancelRebuild()
    {
        try
        {
            // The success notice confirms only that a cancel was requested, not that the rebuild
            // has stopped.
            await _rebuildService.CancelAsync();
            await NotifySuccessAsync("elasticsearch.rebuild.CancelRequested");
        }
        catch (Exception exception)
        {
            await LogExceptionAsync("elasticsearch.Error", exception);
        }

        return RedirectToConfigure();
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("rollback")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Rollback()
    {
        try
        {
            // A rollback is refused while a rebuild runs.
            if (await _rebuildService.IsRunningAsync())
            {
                await ShowWarningAsync("elasticsearch.rebuild.AlreadyRunning");
                return RedirectToConfigure();
            }

            // The previous index name is read before the swap; it becomes the fallback for the
            // serving index name after the rollback.
            var target = (await _stateStore.GetAsync("PreviousIndex"))?.Trim();

            using var timeoutSource = CreateRequestTimeout();
            var swapped = await _indexManager.RollbackAsync(timeoutSource.Token);

            // The index manager is invalidated whether or not the swap succeeded.
            _indexManager.Invalidate();
            if (!swapped)
            {
                await DisplayFormattedErrorMessageAsync("elasticsearch.rollback.Failed");
                return RedirectToConfigure();
            }

            await NotifySuccessAsync("elasticsearch.rollback.Succeeded");

            var health = await GetClusterHealthAsync("elasticsearch.rebuild.RollbackHealthCheckFailed");

            var activeIndex = await _indexManager.GetServingIndexNameAsync();
            if (string.IsNullOrEmpty(activeIndex))
            {
                activeIndex = target;
            }

            // The document state guard is reset for the index that now serves, or for the stored
            // previous index when the serving name is empty.
            await _docStateGuard.ResetAsync(activeIndex);

            await _stateStore.SetAsync("RebuildStatus", "Idle");

            var activeIndexReady = await EnsureServingIndexReadyAsync("elasticsearch.rollback.PostRollbackIndexMissing");

            // The health warnings are checked in order: red, unreachable, yellow with a ready
            // index (which also logs the reindex notice), then any unready index. Green health
            // with a ready index shows only the success notice.
            if (health == ClusterHealthState.Red)
            {
                await ShowWarningAsync("elasticsearch.rollback.RedHealth");
            }
            else if (health == ClusterHealthState.Unreachable)
            {
                await ShowWarningAsync("elasticsearch.rebuild.HealthCheckUnreachable");
            }
            else if (health == ClusterHealthState.Yellow && activeIndexReady)
            {
                await ShowWarningAsync("elasticsearch.rollback.YellowHealth");
                await LogMessageAsync(await GetFormattedStringAsync("elasticsearch.rollback.ReindexNotice") + activeIndex + await GetFormattedStringAsync("elasticsearch.rollback.ReindexNoticeSuffix"));
            }
            else if (!activeIndexReady)
            {
                await ShowWarningAsync("elasticsearch.rebuild.HealthCheckFailed");
            }
        }
        catch (Exception exception)
        {
            await LogExceptionAsync("elasticsearch.rebuild.RollbackHealthCheckFailed", exception);
        }

        return RedirectToConfigure();
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("processqueue")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ProcessQueueNow()
    {
        try
        {
            // The result is set inside the locked callback and stays null if the lock is not
            // taken.
            QueueRunResult result = null;

            // PerformActionWithLockAsync returns false when the queue lock, held for up to five
            // minutes, is already taken.
            if (!await _locker.PerformActionWithLockAsync(ElasticDefaults.QueueLockKey, TimeSpan.FromMinutes(5), async () =>
            {
                result = await _queueProcessor.ProcessAsync();
            }))
            {
                await ShowWarningAsync("elasticsearch.queue.AlreadyProcessing");
                return RedirectToConfigure();
            }

            // A null result ends the action without a summary notification.
            if (result == null)
            {
                return RedirectToConfigure();
            }

            var details = await GetFormattedStringAsync("elasticsearch.queue.Summary",
                FormatNumber(result.Claimed), FormatNumber(result.Indexed), FormatNumber(result.Deleted),
                FormatNumber(result.Skipped), FormatNumber(result.Failed));

            if (!string.IsNullOrEmpty(result.Message))
            {
                details += " " + result.Message;
            }

            if (result.RebuildStarted)
            {
                details += " " + await GetFormattedStringAsync("elasticsearch.queue.RebuildRecommended");
            }

            // Any failed item turns the summary into a warning instead of a success notice.
            if (result.Failed > 0)
            {
                _notificationService.WarningNotification(details);
            }
            else
            {
                _notificationService.SuccessNotification(details);
            }
        }
        catch (Exception exception)
        {
            await LogExceptionAsync("elasticsearch.queue.ProcessFailed", exception);
        }

        return RedirectToConfigure();
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("retryfailed")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RetryFailed()
    {
        try
        {
            await _queueWriter.RetryFailedAsync();
            await NotifySuccessAsync("elasticsearch.queue.RetryQueued");
        }
        catch (Exception exception)
        {
            await LogExceptionAsync("elasticsearch.Error", exception);
        }

        return RedirectToConfigure();
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("refreshstats")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RefreshStatsNow()
    {
        try
        {
            // The job resolves IStatsService from the service provider it is handed, and the job
            // key and "StatsRefreshedAt" name that run; false means the job did not start.
            var started = await _backgroundJobRunner.TryStartAsync(ElasticDefaults.StatsLockKey, "StatsRefreshedAt",
                (serviceProvider, cancellationToken) => serviceProvider.GetRequiredService<IStatsService>().RefreshAsync(cancellationToken));

            if (started)
            {
                await NotifySuccessAsync("elasticsearch.stats.RefreshRequested");
            }
            else
            {
                await ShowWarningAsync("elasticsearch.stats.AlreadyRunning");
            }
        }
        catch (Exception exception)
        {
            await LogExceptionAsync("elasticsearch.stats.RefreshFailed", exception);
        }

        return RedirectToConfigure();
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("reconcile")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ReconcileNow()
    {
        try
        {
            if (!_engineClient.IsConfigured)
            {
                await DisplayFormattedErrorMessageAsync("elasticsearch.ErrorSettings");
                return RedirectToConfigure();
            }

            if (await _rebuildService.IsRunningAsync())
            {
                await ShowWarningAsync("elasticsearch.rebuild.AlreadyRunning");
                return RedirectToConfigure();
            }

            var health = await GetClusterHealthAsync("elasticsearch.reconcile.Failed");
            // Reconcile runs only on green health; unreachable and other states get different
            // warnings.
            if (health != ClusterHealthState.Green)
            {
                await ShowWarningAsync(health == ClusterHealthState.Unreachable
                    ? "elasticsearch.rebuild.HealthCheckUnreachable"
                    : "elasticsearch.reconcile.HealthNotGreen");
                return RedirectToConfigure();
            }

            var started = await _backgroundJobRunner.TryStartAsync(ElasticDefaults.ReconcileLockKey,
                "ReconcileLastRunAt",
                (serviceProvider, cancellationToken) => serviceProvider.GetRequiredService<IReconcileService>().RunNightlyAsync(cancellationToken));

            if (started)
            {
                await NotifySuccessAsync("elasticsearch.reconcile.Started");
            }
            else
            {
                await ShowWarningAsync("elasticsearch.reconcile.AlreadyRunning");
            }
        }
        catch (Exception exception)
        {
            await LogExceptionAsync("elasticsearch.reconcile.Failed", exception);
        }

        return RedirectToConfigure();
    }

    [HttpGet]
    [ActionName("RebuildStatus")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RebuildStatusJson()
    {
        // The client reads these keys exactly as written, including their capitalization.
        var json = new JsonObject();

        try
        {
            var state = await _rebuildService.GetStateAsync() ?? new RebuildState { Status = RebuildStatus.Idle };

            // Any status not listed, including Idle, maps to "Idle".
            var statusKey = state.Status switch
            {
                RebuildStatus.Running => "Running",
                RebuildStatus.Succeeded => "Succeeded",
                RebuildStatus.Failed => "Failed",
                RebuildStatus.Cancelled => "Cancelled",
                _ => "Idle"
            };

            json["status"] = statusKey;
            json["statusLabel"] = await GetFormattedStringAsync("elasticsearch.dashboard.Rebuild." + FormatNumber((int)state.Status));
            json["Running"] = state.Status == RebuildStatus.Running;
            json["processed"] = state.Processed;
            json["total"] = state.Total;
            json["Failed"] = state.Failed;
            json["message"] = state.Message ?? string.Empty;
            json["pendingQueueCount"] = await _queueWriter.CountPendingAsync();
            json["failedQueueCount"] = await _queueWriter.CountFailedAsync();
        }
        catch (Exception exception)
        {
            await LogMessageAsync("Elastic rebuild status read failed: " + exception?.ToString());
            // On failure the endpoint still returns JSON, with status "Unreachable", Running false
            // and the exception message.
            json["status"] = "Unreachable";
            json["Running"] = false;
            json["message"] = exception.Message;
        }

        return Content(json.ToJsonString(), "application/json; charset=utf-8");
    }
}
