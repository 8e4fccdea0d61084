/*
 * Fills the report and status parts of the configuration model. Each method starts several local
 * functions and waits for all of them with Task.WhenAll. Each function sets its own model
 * properties, so none of them reads another's result. The status part collects the alias, the
 * eligible product count, statistics readiness, stored run dates, the rebuild flag, the scheduled
 * tasks' state, and whether a separate official search plug-in is present.
 */
using MelveVo.Plugin.Search.Elastic.Models;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Search.Elastic.Controllers;

/// <summary>
/// Provides the Elasticsearch configuration management.
/// </summary>
public partial class ElasticSearchSettingsController : BaseAdminController
{
    #region Methods

    /// <summary>
    /// Prepare the golden query and zero result lists
    /// </summary>
    /// <param name="model">Configuration model</param>
    /// <param name="storeNames">Store names by identifier</param>
    /// <param name="languageNames">Language names by identifier</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    private async Task PrepareQueryReportsAsync(ConfigurationModel model, IDictionary<int, string> storeNames, IDictionary<int, string> languageNames)
    {
        async Task GoldenQueries()
        {
            // Golden queries are ordered by display order, then by id.
            var goldenQueries = await (from goldenQuery in _goldenQueryRepository.Table
                                       orderby goldenQuery.DisplayOrder, goldenQuery.Id
                                       select goldenQuery).ToListAsync();

            // Store and language names come from the dictionaries passed in. An id missing from
            // them is shown as its formatted number.
            model.GoldenQueries = [.. goldenQueries.Select(query => new GoldenQueryRowModel
            {
                Id = query.Id,
                Query = query.Query,
                StoreId = query.StoreId,
                StoreName = storeNames.TryGetValue(query.StoreId, out var storeName) ? storeName : FormatNumber(query.StoreId),
                LanguageId = query.LanguageId,
                LanguageName = languageNames.TryGetValue(query.LanguageId, out var languageName) ? languageName : FormatNumber(query.LanguageId),
                ExpectedProductIds = query.ExpectedProductIds,
                Notes = query.Notes,
                DisplayOrder = query.DisplayOrder
            })];
        }

        async Task ZeroResults()
        {
            // Only the 50 most frequent zero-result queries are taken. Among equal counts, the
            // most recently searched comes first.
            var zeroResults = await (from zeroResult in _zeroResultRepository.Table
                                     orderby zeroResult.Count descending, zeroResult.LastSearchedOnUtc descending
                                     select zeroResult).Take(50).ToListAsync();

            model.ZeroResults = [.. zeroResults.Select(zeroResult => new ZeroResultRowModel
            {
                Query = zeroResult.Query,
                StoreName = storeNames.TryGetValue(zeroResult.StoreId, out var storeName) ? storeName : FormatNumber(zeroResult.StoreId),
                LanguageName = languageNames.TryGetValue(zeroResult.LanguageId, out var languageName) ? languageName : FormatNumber(zeroResult.LanguageId),
                Count = zeroResult.Count,
                LastSearchedOn = FormatDate(zeroResult.LastSearchedOnUtc)
            })];
        }

        // Both queries start before either is awaited.
        await Task.WhenAll(
            GoldenQueries(),
            ZeroResults());
    }

    /// <summary>
    /// Prepare the config settings model
    /// </summary>
    /// <param name="model">Configuration model</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    private async Task PrepareStatusModelAsync(ConfigurationModel model)
    {
        Task AliasName()
        {
            // This step is synchronous and returns a completed task so that it can join WhenAll.
            model.AliasName = _indexManager.GetAliasName();
            return Task.CompletedTask;
        }

        async Task EligibleProductCount()
        {
            // Counts products that are published, not deleted and visible individually.
            model.EligibleProductCount = await _productRepository.Table
                .CountAsync(x => x.Published && !x.Deleted && x.VisibleIndividually);
        }

        async Task Stats()
        {
            model.StatsReady = await _statsService.IsStatsReadyAsync();
            // Formats the mean with two decimals in the invariant culture. For example, 4.256
            // becomes "4.26".
            model.RatingMean = (await _statsService.GetRatingMeanAsync()).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        async Task Watermarks()
        {
            model.LastQueueRun = FormatDate(await _stateStore.GetDateAsync(ElasticDefaults.StateLastQueueRunUtc));
            model.LastReconcile = FormatDate(await _stateStore.GetDateAsync(ElasticDefaults.StateLastReconcileUtc));
            model.LastStatsRun = FormatDate(await _stateStore.GetDateAsync(ElasticDefaults.StateLastStatsRunUtc));
            model.Watermark = FormatDate(await _stateStore.GetDateAsync(ElasticDefaults.StateWatermarkUtc));
            // RebuildRequired is true exactly when GetRebuildRequiredReason returns a reason, and
            // that reason is kept for display.
            var rebuildReason = SystemWarningCreatedEventConsumer.GetRebuildRequiredReason(
                await _stateStore.GetAsync(ElasticDefaults.StateRebuildRequired));
            model.RebuildRequired = rebuildReason is not null;
            model.RebuildRequiredReason = rebuildReason;
        }

        async Task ScheduleTasks()
        {
            (string Type, string FallbackName)[] specs =
            [
                (ElasticDefaults.ProcessQueueTaskType, ElasticDefaults.ProcessQueueTaskName),
                (ElasticDefaults.ReconcileTaskType, ElasticDefaults.ReconcileTaskName),
                (ElasticDefaults.RefreshStatsTaskType, ElasticDefaults.RefreshStatsTaskName)
            ];
            // All three tasks are checked for lag against one clock reading.
            var utcNow = DateTime.UtcNow;
            foreach (var spec in specs)
            {
                var task = await _scheduleTaskService.GetTaskByTypeAsync(spec.Type);
                model.ScheduleTasks.Add(new ScheduleTaskStatusModel
                {
                    Name = task?.Name ?? spec.FallbackName,
                    Found = task is not null,
                    Enabled = task?.Enabled ?? false,
                    Seconds = task?.Seconds ?? 0,
                    LastStart = FormatDate(task?.LastStartUtc),
                    LastSuccess = FormatDate(task?.LastSuccessUtc),
                    IsLagging = SystemWarningCreatedEventConsumer.IsTaskLagging(task, utcNow)
                });
            }
        }

        async Task OfficialPlugin()
        {
            // Installed means a descriptor exists for the official system name. Active is judged
            // from the provider name that PrepareProviderInfoAsync put in the model, so that
            // method must run before this one.
            model.OfficialPluginInstalled = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(OfficialDefaults.ElasticPluginSystemName) is not null;
            model.OfficialPluginActive = string.Equals(model.ActiveSearchProviderSystemName, OfficialDefaults.ElasticPluginSystemName, StringComparison.InvariantCultureIgnoreCase);
            // The official settings count as found when the value stored under their key is not
            // blank.
            var officialSettings = await _settingService.GetSettingByKeyAsync<string>(OfficialDefaults.ElasticSettingsKey);
            model.OfficialSettingsFound = !string.IsNullOrWhiteSpace(officialSettings);
        }

        await Task.WhenAll(
            AliasName(),
            EligibleProductCount(),
            Stats(),
            Watermarks(),
            ScheduleTasks(),
            OfficialPlugin());
    }
    #endregion
}
