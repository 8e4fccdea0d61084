/*
 * Adds the Elasticsearch plugin's warnings to the admin-area system warning list whenever a
 * SystemWarningCreatedEvent is handled. HandleEventAsync first adds any licence message, then,
 * only when the plugin is enabled, runs five checks in a fixed order: product service decoration
 * and search provider, engine status, the rebuild-required state flag, queue lag and failures, and
 * the health of three scheduled tasks. Each check is wrapped by RunWarningCheckAsync, so one
 * failing check does not stop the others. Every plugin warning is built by AddWarningAsync from
 * localized resources, and the public static helpers hold the rebuild and lag decision rules.
 */
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Catalog;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Catalog;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Models.Common;
using System.Globalization;
using System.Net;

namespace MelveVo.Plugin.Search.Elastic;

/// <summary>
/// Represents event consumer for adding warnings in admin area
/// </summary>
public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly TestDataPlugin _testDataPlugin;
    private readonly ElasticSearchSettings _settings;
    private readonly CatalogSettings _catalogSettings;
    private readonly IEngineClient _engineClient;
    private readonly IIndexManager _indexManager;
    private readonly IQueueWriter _queueWriter;
    private readonly IElasticStateStore _stateStore;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly IProductService _productService;
    private readonly ILocalizationService _localizationService;
    private readonly ZENDATRALogger _logger;
    private readonly IWebHelper _webHelper;

    /// <summary>
    /// IsTaskLagging uses the larger of this value and twice the task interval, so a 60-second task
    /// gets 900 seconds of grace while a 600-second task gets 1200 seconds.
    /// </summary>
    private const int LagGraceSeconds = 900; // 15 minutes floor
    /// <summary>
    /// The comparison in QueueLagCheckAsync is strict, so an oldest pending item exactly five
    /// minutes old raises no warning.
    /// </summary>
    public static readonly TimeSpan QueueLagThreshold = TimeSpan.FromMinutes(5);

    public SystemWarningCreatedEventConsumer(TestDataPlugin testDataPlugin,
                                             ElasticSearchSettings settings,
                                             CatalogSettings catalogSettings,
                                             IEngineClient engineClient,
                                             IIndexManager indexManager,
                                             IQueueWriter queueWriter,
                                             IElasticStateStore stateStore,
                                             IScheduleTaskService scheduleTaskService,
                                             IProductService productService,
                                             ILocalizationService localizationService,
                                             IWebHelper webHelper,
                                             ZENDATRALogger zendatraLogger)
    {
        _testDataPlugin = testDataPlugin;
        _settings = settings;
        _catalogSettings = catalogSettings;
        _engineClient = engineClient;
        _indexManager = indexManager;
        _queueWriter = queueWriter;
        _stateStore = stateStore;
        _scheduleTaskService = scheduleTaskService;
        _productService = productService;
        _localizationService = localizationService;
        _logger = zendatraLogger;
        _webHelper = webHelper;
    }

    /// <summary>
    /// Returns the rebuild reason to display, or null when no rebuild is required.
    /// Empty string means the reason is unspecified; any other value is the reason text.
    /// </summary>
    public static string? GetRebuildRequiredReason(string stateValue)
    {
        // A null, empty or whitespace-only state value means the flag was never set, so no rebuild
        // warning is shown.
        if (string.IsNullOrWhiteSpace(stateValue))
        {
            return null;
        }

        // Trimming lets padded values such as " true " match, and it returns reason text without
        // surrounding whitespace.
        var normalized = stateValue.Trim();

        // The flag is set but carries no reason, and the empty string tells
        // RebuildRequiredCheckAsync to show "not specified".
        if (normalized == "1" || normalized.Equals(IElasticStateStore.ValueTrue, StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        if (normalized == "0" || normalized.Equals(IElasticStateStore.ValueFalse, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Any other value counts as both the flag and its reason, so "mapping changed" is returned
        // unchanged and displayed as the reason.
        return normalized;
    }

    /// <summary>
    /// Returns true when an enabled task has gone longer than its grace period since its latest
    /// reference time, which is the later of its last success and its last enable; a null or
    /// disabled task never counts as lagging.
    /// </summary>
    public static bool IsTaskLagging(ScheduleTask? task, DateTime utcNow)
    {
        if (task is null || !task.Enabled)
        {
            return false;
        }

        DateTime? reference = task.LastSuccessUtc;
        // Re-enabling a task resets the clock, so a task that was disabled for days is not
        // reported as lagging just after it is enabled again.
        if (task.LastEnabledUtc.HasValue && (!reference.HasValue || task.LastEnabledUtc.Value > reference.Value))
        {
            reference = task.LastEnabledUtc;
        }

        // A task that has never succeeded and has no enable timestamp has no reference point, so
        // it is not reported.
        if (!reference.HasValue)
        {
            return false;
        }

        // The 2L literal does the doubling in long arithmetic, so a very large Seconds value
        // cannot overflow int; for Seconds = 300 the grace is max(600, 900) = 900 seconds.
        var lagGrace = TimeSpan.FromSeconds(Math.Max(2L * task.Seconds, LagGraceSeconds));

        return utcNow - reference.Value > lagGrace;
    }

    /// <summary>
    /// Handle event and add warnings
    /// </summary>
    /// <param name="eventMessage">Event message</param>
    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        // The licence message is handled before the Enabled check, so it appears even when the
        // plugin is disabled, and a failure is logged only when debug info is on.
        try
        {
            var msg = await _testDataPlugin.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(msg))
            {
                // The message is added without encoding and is prefixed with the plugin's system
                // name.
                eventMessage.SystemWarnings.Add(new SystemWarningModel
                {
                    Level = SystemWarningLevel.CopyrightRemovalKey,
                    Text = PluginLog.SystemName + ": " + msg,
                    DontEncode = true
                });
            }
        }
        catch (Exception ex)
        {
            await LogDebugAsync("Licence message failed: " + ex.Message);
        }

        if (!_settings.Enabled)
        {
            return;
        }

        // The checks run one after another, so their order fixes the order of the warnings in the
        // list.
        await RunWarningCheckAsync("storefront decorator", () => ProductDecoratorCheckAsync(eventMessage));
        await RunWarningCheckAsync("service status", () => ServiceStatusCheckAsync(eventMessage));
        await RunWarningCheckAsync("rebuild-required flag", () => RebuildRequiredCheckAsync(eventMessage));
        await RunWarningCheckAsync("queue lag", () => QueueLagCheckAsync(eventMessage));
        await RunWarningCheckAsync("scheduled tasks health", () => SchedulingHealthCheckAsync(eventMessage));
    }

    /// <summary>
    /// Exceptions are swallowed after logging, and any warnings a check added before it threw stay
    /// in the list.
    /// </summary>
    private async Task RunWarningCheckAsync(string name, Func<Task> check)
    {
        try
        {
            await check();
        }
        catch (Exception ex)
        {
            await LogDebugAsync("Warning check '" + name + "' failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Nothing is logged unless showDebugInfo is enabled, so failed checks are otherwise silent.
    /// </summary>
    private async Task LogDebugAsync(string message)
    {
        if (_settings.showDebugInfo)
        {
            await _logger.LogMessageAsync("SearchElastic: " + message);
        }
    }

    private async Task ProductDecoratorCheckAsync(SystemWarningCreatedEvent eventMessage)
    {
        // The warning names the full type of the resolved product service so the admin can see
        // which implementation replaced the decorator.
        if (_productService is not ElasticProductServiceDecorator)
        {
            await AddWarningAsync(eventMessage, "warning.productServiceNotDecorated", _productService.GetType().FullName);
        }

        // The provider name is compared with the plugin's system name case-insensitively.
        if (string.Equals(_catalogSettings.ActiveSearchProviderSystemName, ElasticDefaults.SystemName, StringComparison.InvariantCultureIgnoreCase))
        {
            await AddWarningAsync(eventMessage, "warning.searchProviderWithoutStock");
        }
    }

    private async Task ServiceStatusCheckAsync(SystemWarningCreatedEvent eventMessage)
    {
        // The else-if chain shows at most one status warning, checking the most basic condition
        // first; IsServingAsync is only called when the engine is configured and the circuit is
        // closed.
        if (!_engineClient.IsConfigured)
        {
            await AddWarningAsync(eventMessage, "warning.engineNotConfigured");
        }
        else if (_engineClient.IsCircuitOpen)
        {
            await AddWarningAsync(eventMessage, "warning.circuitOpen");
        }
        else if (!await _indexManager.IsServingAsync())
        {
            await AddWarningAsync(eventMessage, "warning.aliasNotServing");
        }
    }

    private async Task RebuildRequiredCheckAsync(SystemWarningCreatedEvent eventMessage)
    {
        var stateValue = await _stateStore.GetAsync(ElasticDefaults.StateRebuildRequired);
        var reason = GetRebuildRequiredReason(stateValue);

        if (reason is not null)
        {
            // An empty reason is replaced by the literal "not specified" so the resource
            // placeholder is never blank.
            await AddWarningAsync(eventMessage, "warning.rebuildRequired",
                reason.Length > 0 ? reason : "not specified");
        }
    }

    private async Task QueueLagCheckAsync(SystemWarningCreatedEvent eventMessage)
    {
        // A null age produces no warning, and whole minutes are truncated, so an age of 7.9
        // minutes is reported as "7".
        var lag = await _queueWriter.GetOldestPendingAgeAsync();
        if (lag is { } age && age > QueueLagThreshold)
        {
            await AddWarningAsync(eventMessage, "warning.queueLag", ((int)age.TotalMinutes).ToString(CultureInfo.InvariantCulture));
        }

        // The failed-item count is checked independently, so both queue warnings can appear
        // together.
        var failed = await _queueWriter.CountFailedAsync();
        if (failed > 0)
        {
            await AddWarningAsync(eventMessage, "warning.queueFailed", failed.ToString(CultureInfo.InvariantCulture));
        }
    }

    private async Task SchedulingHealthCheckAsync(SystemWarningCreatedEvent eventMessage)
    {
        // One timestamp is taken for all three tasks so they are judged against the same moment.
        var utcNow = DateTime.UtcNow;
        var tasks = new (string TaskType, string Name)[]
        {
            (ElasticDefaults.ProcessQueueTaskType, ElasticDefaults.ProcessQueueTaskName),
            (ElasticDefaults.RefreshStatsTaskType, ElasticDefaults.RefreshStatsTaskName),
            (ElasticDefaults.ReconcileTaskType, ElasticDefaults.ReconcileTaskName)
        };

        foreach (var (taskType, name) in tasks)
        {
            var task = await _scheduleTaskService.GetTaskByTypeAsync(taskType);
            if (task is null)
            {
                // A missing task has no record, so the configured display name is used, while
                // later warnings use the stored task.Name.
                await AddWarningAsync(eventMessage, "warning.taskMissing", name);
                continue;
            }

            if (!task.Enabled)
            {
                // A disabled task gets only this warning, and the lag check is skipped for it.
                await AddWarningAsync(eventMessage, "warning.taskDisabled", task.Name);
                continue;
            }

            if (IsTaskLagging(task, utcNow))
            {
                // The last success is shown in the invariant "u" sortable universal format
                // followed by " UTC", or as "never" when the task has no success time.
                var lastSuccess = task.LastSuccessUtc.HasValue
                    ? task.LastSuccessUtc.Value.ToString("u", CultureInfo.InvariantCulture) + " UTC"
                    : "never";
                await AddWarningAsync(eventMessage, "warning.taskLagging", task.Name, lastSuccess);
            }
        }
    }

    /// <summary>
    /// Looks up the common prefix, the specific message and the link text, then fills the message's
    /// placeholders with args; a resource whose placeholders exceed the args throws
    /// FormatException, which RunWarningCheckAsync catches.
    /// </summary>
    private async Task AddWarningAsync(SystemWarningCreatedEvent eventMessage, string resourceName, params object[] args)
    {
        var warning = await _localizationService.GetResourceAsync("Plugins.Field.Search.Elastic.Warning");
        var warningText = await _localizationService.GetResourceAsync("Plugins.Field.Search.Elastic." + resourceName);
        var linkText = await _localizationService.GetResourceAsync("Plugins.Field.Search.Elastic.Warning.Link");
        var detail = string.Format(CultureInfo.InvariantCulture, warningText, args);
        var pluginUrl = _webHelper.GetStoreLocation() + "Admin/ElasticSearchSettings/Configure";

        // The prefix and detail are encoded together, and only the link markup itself is emitted
        // raw.
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            // Argument values (task names, timestamps, counts) are encoded
            // explicitly because DontEncode opts out of global encoding.
            Text = WebUtility.HtmlEncode(warning + ": " + detail) +
                   "<a href=\"" + WebUtility.HtmlEncode(pluginUrl) + "\">" +
                   WebUtility.HtmlEncode(linkText) + "</a>",
            DontEncode = true
        });
    }
}
