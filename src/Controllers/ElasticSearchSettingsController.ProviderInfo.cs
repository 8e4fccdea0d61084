/*
 * Fills the page's provider section from the live services. It records whether the engine client
 * is configured and whether its circuit is open, the mapping version, whether the product service
 * in use is the plug-in's decorator and which type it wraps, and whether the catalog settings name
 * this plug-in as the active search provider. It also clears the cached settings after a save and
 * shows localized success banners.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Data;
using MelveVo.Plugin.Search.Elastic.Infrastructure;
using MelveVo.Plugin.Search.Elastic.Models;
using MelveVo.Plugin.Search.Elastic.Services.Catalog;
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
    private async Task PrepareProviderInfoAsync(ConfigurationModel model, IDictionary<int, string> languageNames)
    {
        model.EngineConfigured = _engineClient.IsConfigured;
        model.CircuitOpen = _engineClient.IsCircuitOpen;
        model.PluginMappingVersion = ElasticDefaults.MappingVersion;

        // The is test checks the instance that was actually injected, so it is true only when the
        // container handed out the decorator.
        model.ProductServiceIsDecorated = _productService is ElasticProductServiceDecorator;
        model.ProductServiceTypeName = _productService.GetType().FullName;
        model.InnerProductServiceTypeName = ProductServiceDecoration.InnerImplementationType?.FullName ?? string.Empty;
        model.ActiveSearchProviderSystemName = _catalogSettings.ActiveSearchProviderSystemName ?? string.Empty;
        // The names are compared ignoring case, so a stored name in different casing still counts
        // as active.
        model.IsActiveSearchProvider = string.Equals(model.ActiveSearchProviderSystemName, ElasticDefaults.SystemName, StringComparison.InvariantCultureIgnoreCase);
        model.UseStandardSearchWhenProviderThrows = _catalogSettings.UseStandardSearchWhenSearchProviderThrowsException;
    }

    private async Task InvalidateConfigurationCachesAsync()
    {
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
    }

    private async Task NotifySuccessAsync(string name, params object[] args)
    {
        _notificationService.SuccessNotification(await GetFormattedStringAsync(name, args), true);
    }
}
