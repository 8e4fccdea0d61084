/*
 * Runs as a scheduled task only when the plugin is enabled. It first runs the nightly reconcile.
 * Then, if automatic rebuilds are on and the state store holds a non-blank reason under the
 * rebuild-required key, it asks the rebuild service to start a rebuild with that reason. A started
 * rebuild is logged as information; a refusal is only logged as a debug message. Any exception is
 * caught and written to the error log, so ExecuteAsync itself completes without throwing.
 */
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Services.Logging;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Search.Elastic.Services.ScheduleTasks;

/// <summary>
/// Nightly reconcile, plus an automated rebuild when a rebuild reason is pending.
/// </summary>
public class ReconcileIndexTask : IScheduleTask
{
    #region Ctor

    private readonly ElasticSearchSettings _settings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IElasticStateStore _stateStore;
    private readonly ILogger _logger;
    private readonly IRebuildService _rebuildService;
    private readonly IReconcileService _reconcileService;

    public ReconcileIndexTask(
        ElasticSearchSettings settings,
        ZENDATRALogger zendatraLogger,
        IElasticStateStore stateStore,
        ILogger logger,
        IRebuildService rebuildService,
        IReconcileService reconcileService)
    {
        _settings = settings;
        _zendatraLogger = zendatraLogger;
        _stateStore = stateStore;
        _logger = logger;
        _rebuildService = rebuildService;
        _reconcileService = reconcileService;
    }

    #endregion

    #region Methods

    public async Task ExecuteAsync()
    {
        // A disabled plugin skips everything, including the debug message.
        if (!_settings.Enabled)
            return;

        try
        {
            if (_settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync("ReconcileIndexTask started.");

            // Reconcile always runs before the rebuild check, even when AutoRebuild is off.
            await _reconcileService.RunNightlyAsync();

            if (!_settings.AutoRebuild)
                return;

            var reason = await _stateStore.GetAsync(ElasticDefaults.StateRebuildRequired);
            // A null, empty or whitespace reason means there is nothing pending.
            if (string.IsNullOrWhiteSpace(reason))
                return;

            // The stored reason is passed to the rebuild and echoed in the log line.
            if (await _rebuildService.StartAsync(reason))
            {
                await _logger.InformationAsync(
                    $"ElasticSearch: reconcile found pending work ({reason}), rebuild started.");
            }
            else if (_settings.showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync(
                    "Rebuild not started (already running or recently failed).");
            }
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"ElasticSearch: ReconcileIndexTask failed: {exc.Message}", exc);
        }
    }

    #endregion
}
