/*
 * Writes log entries for configuration risks: a product service that is not decorated (with its
 * type name), an official plugin that is installed or active, and standard-search fallback being
 * turned off. It then looks up another installed plugin by system name. Only if that plugin is
 * found and a setting reads true does it log further setting-based warnings, and the store-scoped
 * ones apply only when a single store is selected. Failures in this second part are logged with
 * their message rather than thrown.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Search.Elastic.Controllers;

public partial class ElasticSearchSettingsController : BaseAdminController
{
    private async Task LogConfigurationWarningsAsync(ConfigurationModel model)
    {
        // Loads _storeScope, which the store-scope check below reads.
        await LoadStoreScopeAsync();
        if (!model.ProductServiceIsDecorated)
            await LogFormatAsync(EncodedStrings.Decode("¶¡¢£¤¥¸¹º»¼½´¿ÀÁÂÃĀĂĀĀĀ¼ÇÈÉĀÊËÌÍÎÏÐÑÒĀÓÔĀÓÕÖ¼×¿ØÙÚÛÜÝÞ»ßààáâãäãæïâçèééêâëìí¼íÿðñòóô¼ôõòöú³¿øúùûüýþÿüÿüÿ", 62509), model.ProductServiceTypeName);
        if (model.OfficialPluginInstalled || model.OfficialPluginActive)
            await LogMessageAsync(EncodedStrings.Decode("à¤áâãäåæ´çèé´ëìíîï¹ñòâóô±õö=÷õø¿ðùïòôôú±ûñòìøô", 60458));
        if (!model.UseStandardSearchWhenProviderThrows)
            await LogMessageAsync(EncodedStrings.Decode("ÝÞßàá¶ýàâ´âãýäâåæçè±ÃæééÿÝ±çåïàì¡àíîéóÍÆ±ôèç¼ïâïð­ñ´ðãþòôÿÿõÿõÿ", 62960));
        try
        {
            var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(EncodedStrings.Decode("", 63332), LoadPluginsMode.InstalledOnly, null, 0, null);
            // A missing setting defaults to true here, so only an explicit false skips the
            // remaining checks.
            if (descriptor == null || !await GetSettingValueAsync(EncodedStrings.Decode("", 60689), true))
                return;

            if (await GetSettingValueAsync(EncodedStrings.Decode("", 62740), false))
                await LogMessageAsync(EncodedStrings.Decode("", 62222));

            // Scope id 0 means all stores, so this warning is logged only for a specific store;
            // the setting reads stop at the first one that is true.
            if (_storeScope.ScopeId != 0
                && (await GetSettingValueAsync(EncodedStrings.Decode("", 61347), false)
                    || await GetSettingValueAsync(EncodedStrings.Decode("", 62291), false)
                    || await GetSettingValueAsync(EncodedStrings.Decode("", 58742), false)))
                await LogMessageAsync(EncodedStrings.Decode("", 60364));
        }
        catch (Exception ex)
        {
            await LogMessageAsync("Err: " + ex.Message);
        }
    }
}
