using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Data;
using MelveVo.Plugin.Search.Elastic.Factories;
using MelveVo.Plugin.Search.Elastic.Infrastructure;
using MelveVo.Plugin.Search.Elastic.Models;
using MelveVo.Plugin.Search.Elastic.Services.Catalog;
using MelveVo.Plugin.Search.Elastic.Services.Health;
using MelveVo.Plugin.Search.Elastic.Services.Indexing;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Search.Elastic.Controllers;

public partial class ElasticSearchSettingsController : BaseAdminController
{
    private async Task ConfigureAsync(ConfigurationModel model, IDictionary<int, string> languageNames)
    {
        model.EngineConfigured = _elasticClient.IsConfigured;
        model.CircuitOpen = _elasticClient.IsCircuitOpen;
        model.PluginMappingVersion = 2;

        await SafeAsync(model, "", async () =>
        {
            var schedulerState = await _schedulerStateService.GetAsync();
            model.PluginMappingVersion = schedulerState.PluginMappingVersion;
            await LoadSchedulerStateAsync(model, schedulerState);
        });

        if (model.EngineConfigured)
        {
            using var localizationTimeout = ElasticCallTimeout();
            await SafeAsync(model, "", () => LoadEngineLanguagesAsync(model, localizationTimeout.Token));
            if (model.EngineReachable)
                await SafeAsync(model, "", () => LoadEngineLanguageAnalyzersAsync(model, localizationTimeout.Token));
        }

        await SafeAsync(model, "", async () =>
        {
            foreach (var activeSyncJob in await _schedulerRunner.GetActiveJobNamesAsync())
                if (string.Equals(activeSyncJob, "FullResync", StringComparison.Ordinal))
                    model.FullResyncRunning = true;
                else if (string.Equals(activeSyncJob, "IncrementalSync", StringComparison.Ordinal))
                    model.IncrementalSyncRunning = true;
        });

        await SafeAsync(model, "", async () => model.StoreOptions = await _usage.BuildStoreOptionsAsync(AdminLanguageId(), tenantSelectionMode: ElasticSearchUsageService.ConfiguredStoreSelection));
        await SafeAsync(model, "", async () => model.LanguageOptions = await _usage.BuildLanguageOptionsAsync(null, ElasticSearchUsageService.ConfiguredLanguageSelection));

        model.ProductServiceIsDecorated = _productService is ElasticProductServiceDecorator;
        model.ProductServiceTypeName = _productService.GetType().FullName;
        model.InnerProductServiceTypeName = ProductServiceDecoration.InnerImplementationType?.FullName ?? string.Empty;
        model.ActiveSearchProviderSystemName = _searchSettings.ActiveSearchProviderSystemName ?? string.Empty;
        model.IsActiveSearchProvider = string.Equals(model.ActiveSearchProviderSystemName, ElasticSearchPlugin.SystemName, StringComparison.InvariantCultureIgnoreCase);
        model.UseStandardSearchWhenProviderThrows = _searchSettings.UseStandardSearchWhenSearchProviderThrowsException;
        await SafeAsync(model, "", () => LoadProductSyncTaskOptionsAsync(model));
    }

    private async Task<bool> TryStartReconcileAsync(string jobName)
    {
        await _stateStore.SetAsync("", jobName + "" + DateTime.UtcNow.ToString("", CultureInfo.InvariantCulture) + "");
        await _stateStore.RemoveAsync("");

        if (await _reconcileState.IsRunningAsync())
            return false;

        return await _schedulerRunner.TryStartAsync("", jobName, (serviceProvider, cancellationToken) =>
            serviceProvider.GetRequiredService<IReconcileService>().RunFullPassAsync(cancellationToken));
    }

    private async Task InvalidateConfigurationCachesAsync()
    {
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
    }

    private async Task NotifySuccessAsync(string name, params object[] args)
    {
        _notificationService.SuccessNotification(await GetDisplayNameAsync(name, args), true);
    }
}
