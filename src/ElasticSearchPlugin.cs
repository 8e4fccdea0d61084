/*
 * Connects the plugin to nopCommerce as both a product search provider and a widget plugin.
 * Installing saves default settings, creates three scheduled tasks if they are missing, activates
 * the widget and adds locale resources. Uninstalling removes those again, along with the locale
 * keys for the custom sort options. A product search first checks that the plugin is enabled and
 * the license passes. It then turns the current store, customer and language into filters and
 * hands the query to the search engine service. The widget zones offered depend on the same
 * settings.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Query;
using MelveVo.Plugin.Search.Elastic.Services.Sorting;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using System.Globalization;

namespace MelveVo.Plugin.Search.Elastic
{
    /// <summary>
    /// Every dependency comes in through the primary constructor and is copied into a readonly
    /// field below, so all members read the same injected instances.
    /// </summary>
    public class ElasticSearchPlugin(CatalogSettings catalogSettings,
            ElasticSearchSettings elasticSearchSettings,
            ICustomerService customerService,
            ILocalizationService localizationService,
            IScheduleTaskService scheduleTaskService,
            ISearchEngineService searchEngineService,
            ISettingService settingService,
            IStoreContext storeContext,
            IWebHelper webHelper,
            IWorkContext workContext,
            WidgetSettings widgetSettings)
        : BasePlugin, ISearchProvider, IWidgetPlugin
    {
        /// <summary>
        /// Joined with each custom sort id during uninstall to build the locale resource keys that
        /// name those sort options.
        /// </summary>
        private const string SortEnumPrefix = "Enums.Nop.Core.Domain.Catalog.ProductSortingEnum.";

        private readonly CatalogSettings _catalogSettings = catalogSettings;
        private readonly ElasticSearchSettings _elasticSearchSettings = elasticSearchSettings;
        private readonly ICustomerService _customerService = customerService;
        private readonly ILocalizationService _localizationService = localizationService;
        private readonly IScheduleTaskService _scheduleTaskService = scheduleTaskService;
        private readonly ISearchEngineService _searchEngineService = searchEngineService;
        private readonly ISettingService _settingService = settingService;
        private readonly IStoreContext _storeContext = storeContext;
        private readonly IWebHelper _webHelper = webHelper;
        private readonly IWorkContext _workContext = workContext;
        private readonly WidgetSettings _widgetSettings = widgetSettings;

        /// <summary>
        /// Builds the settings saved on first install. Enabled starts false, so SearchProductsAsync
        /// throws and GetWidgetZonesAsync returns no zones until an admin turns the plugin on.
        /// Search pages default to Position, while category, manufacturer, vendor and tag pages
        /// default to the BestSellers sort id. Version is set to the current release, so a later
        /// UpdateAsync on the same release finds nothing to do.
        /// </summary>
        public static ElasticSearchSettings CreateDefaultSettings()
        {
            return new ElasticSearchSettings
            {
                Enabled = false,
                ScopeId = 10,
                ServerUrls = "",
                CloudId = "",
                AuthTypeId = (int)EngineAuthType.None,
                UserName = "",
                Password = "",
                ApiKey = "",
                CertificateFingerprint = "",
                CaCertificatePem = "",
                IndexPrefix = "",
                SearchTimeoutMs = 1500,
                AutocompleteTimeoutMs = 800,
                BulkTimeoutMs = 30000,
                MaxPageSize = 1000,
                MaxProviderResults = 1000,
                AutocompleteShowSku = true,
                AutocompleteShowPrice = true,
                DescriptionSearchModeId = (int)DescriptionSearchMode.WhenRequested,
                SearchMetaKeywords = true,
                NameBoost = 6m,
                BrandBoost = 4m,
                CategoryBoost = 2m,
                TagBoost = 2m,
                SpecBoost = 1.5m,
                KeywordBoost = 1m,
                VariantBoost = 2m,
                ShortDescriptionBoost = 0.5m,
                FullDescriptionBoost = 0.3m,
                PopularityWeight = 0.1m,
                InStockBoost = 0.1m,
                MaxBusinessBoost = 1.5m,
                EnableFuzzyStage = true,
                EnableRelaxedStage = true,
                EnableInfixStage = true,
                EnableDidYouMean = true,
                UnitTokens = "",
                ExactCodeRedirect = true,
                LogZeroResults = true,
                SearchSortOptions = "",
                CategorySortOptions = "",
                ManufacturerSortOptions = "",
                VendorSortOptions = "",
                TagSortOptions = "",
                SearchDefaultSort = (int)ProductSortingEnum.Position,
                CategoryDefaultSort = ZendatraSortIds.BestSellers,
                ManufacturerDefaultSort = ZendatraSortIds.BestSellers,
                VendorDefaultSort = ZendatraSortIds.BestSellers,
                TagDefaultSort = ZendatraSortIds.BestSellers,
                OutOfStockLast = false,
                NewestDateSourceId = (int)NewestDateSource.CreatedOn,
                BestSellersHalfLifeDays = 30,
                BestSellersWindowDays = 365,
                BestSellersCountPending = false,
                PerStoreStats = false,
                StatsReadyMinUnits = 20,
                StatsReadyMinProducts = 5,
                RatingPrior = 5m,
                RatingMinReviews = 1,
                FacetsWidgetZone = "Facets",
                MaxFacetValues = 30,
                MassChangeRebuildThreshold = 5000,
                AutoRebuild = true,
                showDebugInfo = false,
                SerialNumber = "",
                Version = PluginLog.ReleaseVersion
            };
        }

        public override string GetConfigurationPageUrl()
        {
            // The admin configuration path is appended to whatever store location the web helper
            // reports, so the link follows the current store's host.
            return _webHelper.GetStoreLocation() + "Admin/ElasticSearchSettings/Configure";
        }

        public override async Task InstallAsync()
        {
            // Settings are saved before the tasks and widget registration, so they already exist
            // when the scheduled tasks first run.
            await _settingService.SaveSettingAsync(CreateDefaultSettings());

            // Each call skips a task whose type is already registered, so reinstalling does not
            // create duplicate schedules.
            await EnsureTaskAsync(ElasticDefaults.ProcessQueueTaskName, ElasticDefaults.ProcessQueueTaskType, ElasticDefaults.ProcessQueueTaskSeconds);
            await EnsureTaskAsync(ElasticDefaults.RefreshStatsTaskName, ElasticDefaults.RefreshStatsTaskType, ElasticDefaults.RefreshStatsTaskSeconds);
            await EnsureTaskAsync(ElasticDefaults.ReconcileTaskName, ElasticDefaults.ReconcileTaskType, ElasticDefaults.ReconcileTaskSeconds);

            // The system name is added only if it is absent, and settings are saved only in that
            // case, which keeps the active widget list free of duplicates.
            if (!_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                _widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(_widgetSettings);
            }

            await InstallLocaleResources.InstallAsync();

            // The base install runs last, after all plugin-specific data is in place.
            await base.InstallAsync();
        }

        public override async Task UninstallAsync()
        {
            // Deleting the settings means a reinstall starts again from CreateDefaultSettings.
            await _settingService.DeleteSettingAsync<ElasticSearchSettings>();

            // Tasks are looked up and deleted by type alone; a missing task is ignored.
            await DeleteTaskAsync(ElasticDefaults.ProcessQueueTaskType);
            await DeleteTaskAsync(ElasticDefaults.RefreshStatsTaskType);
            await DeleteTaskAsync(ElasticDefaults.ReconcileTaskType);

            if (_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                _widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(_widgetSettings);
            }

            await InstallLocaleResources.UnInstallAsync("MelveVo.Plugin.Search.Elastic");

            // Sort ids are formatted with the invariant culture so the keys match exactly; for
            // example, an id of 15 yields the key prefix followed by "15".
            await _localizationService.DeleteLocaleResourcesAsync(ZendatraSortIds.Custom
                .Select(sortId => SortEnumPrefix + sortId.ToString(CultureInfo.InvariantCulture))
                .ToList());

            await base.UninstallAsync();
        }

        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            // The currentVersion and targetVersion arguments are not used. The stored settings
            // Version is compared with the release constant instead, and the version bump and
            // locale update run only when the stored value is lower.
            if (_elasticSearchSettings.Version < PluginLog.ReleaseVersion)
            {
                _elasticSearchSettings.Version = PluginLog.ReleaseVersion;
                await _settingService.SaveSettingAsync(_elasticSearchSettings);
                await InstallLocaleResources.UpdateAsync();
            }
        }

        // ISearchProvider

        public async Task<List<int>> SearchProductsAsync(string keywords, bool isLocalized)
        {
            // A disabled plugin or a failed license check throws NopException rather than
            // returning an empty list, so the caller sees a failure instead of "no matches".
            if (!_elasticSearchSettings.Enabled)
                throw new NopException("Elasticsearch plugin is disabled");

            if (!await LicenseValidForAsync())
                throw new NopException("Elasticsearch plugin license is not activated");

            var store = await _storeContext.GetCurrentStoreAsync();
            var customer = await _workContext.GetCurrentCustomerAsync();
            var language = await _workContext.GetWorkingLanguageAsync();

            // When catalog settings ignore ACL, null is passed in place of role ids. When they
            // ignore store limitations, the store id is sent as 0.
            var customerRoleIds = _catalogSettings.IgnoreAcl ? null : await _customerService.GetCustomerRoleIdsAsync(customer);
            var storeId = _catalogSettings.IgnoreStoreLimitations ? 0 : store.Id;
            // Clamped so the engine is always asked for at least one result; a configured limit of
            // 0 or -5 becomes 1.
            var providerResultLimit = Math.Max(1, _elasticSearchSettings.MaxProviderResults);

            var productIds = await _searchEngineService.SearchProviderIdsAsync(keywords, language.Id, storeId, customerRoleIds, providerResultLimit);

            // Null is treated as an engine failure and raises an exception, while an empty
            // sequence passes through as a valid empty result.
            if (productIds == null)
                throw new NopException("Elasticsearch search failed");

            return productIds.ToList();
        }

        // IWidgetPlugin

        public bool HideInWidgetList => false;

        /// <summary>
        /// Returns an empty list while the plugin is disabled. When enabled, the notice zone is
        /// always added, and the search box zone is added only if SKU or price is shown in
        /// autocomplete.
        /// </summary>
        public Task<IList<string>> GetWidgetZonesAsync()
        {
            IList<string> zones = new List<string>();

            if (_elasticSearchSettings.Enabled)
            {
                zones.Add(ElasticDefaults.SearchNoticeWidgetZone);

                if (_elasticSearchSettings.AutocompleteShowSku || _elasticSearchSettings.AutocompleteShowPrice)
                    zones.Add(ElasticDefaults.SearchBoxWidgetZone);
            }

            return Task.FromResult(zones);
        }

        public Type GetWidgetViewComponent(string widgetZone)
        {
            // Zone names are compared without regard to case; any zone not listed here returns
            // null, so no component is rendered for it.
            if (string.Equals(widgetZone, ElasticDefaults.SearchNoticeWidgetZone, StringComparison.InvariantCultureIgnoreCase))
                return typeof(Components.SearchNoticeViewComponent);

            if (string.Equals(widgetZone, ElasticDefaults.SearchBoxWidgetZone, StringComparison.InvariantCultureIgnoreCase))
                return typeof(Components.SearchBoxSuggestionsViewComponent);

            return null;
        }

        // Internals

        private async Task EnsureTaskAsync(string name, string type, int seconds)
        {
            // The task type is the identity check, so a task with the same type but a different
            // name still counts as present.
            var scheduleTask = await _scheduleTaskService.GetTaskByTypeAsync(type);

            if (scheduleTask != null)
                return;

            // New tasks start enabled with the current UTC time as LastEnabledUtc. StopOnError is
            // false, so a failing run does not disable the schedule.
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = name,
                Type = type,
                Seconds = seconds,
                Enabled = true,
                LastEnabledUtc = DateTime.UtcNow,
                StopOnError = false
            });
        }

        private async Task DeleteTaskAsync(string type)
        {
            // Does nothing when no task of this type exists, so uninstall succeeds even if a task
            // was removed by hand.
            var scheduleTask = await _scheduleTaskService.GetTaskByTypeAsync(type);

            if (scheduleTask != null)
                await _scheduleTaskService.DeleteTaskAsync(scheduleTask);
        }

        /// <summary>
        /// The license plugin is resolved from the engine container on every call, not injected.
        /// Only the Expired and TrialExpired statuses fail; every other status counts as valid.
        /// </summary>
        private async Task<bool> LicenseValidForAsync()
        {
            try
            {
                var testData = EngineContext.Current.Resolve<TestDataPlugin>();

                var result = await testData.GetLicenseStatusAsync();

                return result != LicenseStatus.Expired && result != LicenseStatus.TrialExpired;
            }
            catch(Exception ex) 
            {
                // Any exception during resolution or status lookup makes the check fail; the error
                // message is logged only when showDebugInfo is on.
                if (_elasticSearchSettings.showDebugInfo)
                    await new ZENDATRALogger(true).LogMessageAsync($"Error: {ex.Message}");

                // If we can't validate the license, we should not allow the plugin to run
                return false;
            }
        }
    }
}
