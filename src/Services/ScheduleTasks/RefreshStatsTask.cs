/*
 * Scheduled task that, when the plugin is enabled, asks the stats service to refresh the index
 * statistics, optionally writing a debug start message first. Exceptions are caught and logged as
 * errors with their message, and are not rethrown.
 */
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Services.Logging;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Search.Elastic.Services.ScheduleTasks;

/// <summary>
/// Refreshes the index statistics.
/// </summary>
public class RefreshStatsTask : IScheduleTask
{
    #region Ctor

    private readonly ElasticSearchSettings _settings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly ILogger _logger;
    private readonly IStatsService _statsService;

    public RefreshStatsTask(
        ElasticSearchSettings settings,
        ZENDATRALogger zendatraLogger,
        ILogger logger,
        IStatsService statsService)
    {
        _settings = settings;
        _zendatraLogger = zendatraLogger;
        _logger = logger;
        _statsService = statsService;
    }

    #endregion

    #region Methods

    public async Task ExecuteAsync()
    {
        // Returns silently when disabled, writing nothing to either log.
        if (!_settings.Enabled)
            return;

        try
        {
            if (_settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync("RefreshStatsTask started.");

            // Any failure here, or in the debug logging above, lands in the catch below.
            await _statsService.RefreshAsync();
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"ElasticSearch: RefreshStatsTask failed: {exc.Message}", exc);
        }
    }

    #endregion
}
