/*
 * SaveReIndexing toggles the search enabled setting. When search is on, it turns it off, saves the
 * setting, invalidates caches, records the disable time and redirects. When search is off, it
 * refuses to enable unless the engine client is configured. Otherwise it enables search,
 * invalidates the caches and the index manager, then uses cluster health to choose between
 * starting a rebuild and only ensuring the serving index exists, showing a matching warning.
 * SafeExecuteAsync runs one page-loading step and turns any exception into a model load error plus
 * a log entry.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Models;
using MelveVo.Plugin.Search.Elastic.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Search.Elastic.Controllers
{
    public partial class ElasticSearchSettingsController : BaseAdminController
    {
        public async Task<IActionResult> SaveReIndexing()
        {
              try
              {
                    if (_settings.Enabled)
                    {
                        // The time is taken before the save, so the recorded time is the moment
                        // disabling began.
                        var disabledOnUtc = DateTime.UtcNow;

                        _settings.Enabled = false;

                        await _settingService.SaveSettingAsync(_settings, x => x.Enabled);

                        await InvalidateConfigurationCachesAsync();

                        await NotifySuccessAsync(c.f);

                        // Recording the time is best effort: a failure is only logged, and the
                        // saved disable stands.
                        try
                        {
                              await _stateStore.SetDateAsync(c.bd, disabledOnUtc);
                        }
                        catch (Exception e)
                        {
                              await LogMessageAsync(c.be + e.Message);
                        }

                        return RedirectToConfigure();
                    }

                    // Enabling requires a configured engine client; otherwise Enabled stays false
                    // and the user sees an error.
                    if (!_engineClient.IsConfigured)
                    {
                        await DisplayFormattedErrorMessageAsync(c.bg);

                        return RedirectToConfigure();
                    }

                    _settings.Enabled = true;

                    await _settingService.SaveSettingAsync(_settings, x => x.Enabled);

                    await InvalidateConfigurationCachesAsync();

                    _indexManager.Invalidate();

                    await NotifySuccessAsync(c.bh);

                    var health = await GetClusterHealthAsync(c.bi);

                    // On green health a rebuild is attempted; StartAsync returning false, which
                    // the Rebuild action treats as already running, leads to only ensuring the
                    // serving index.
                    if (health == ClusterHealthState.Green)
                    {
                          if (await _rebuildService.StartAsync(c.bj))
                          {
                              await ShowWarningAsync(c.bk);
                          }
                          else
                          {
                              await EnsureServingIndexReadyAsync(c.bl);

                              await ShowWarningAsync(c.bm);
                          }
                    }
                    else if (health == ClusterHealthState.Unreachable)
                    {
                          await EnsureServingIndexReadyAsync(c.bl);

                          await ShowWarningAsync(c.bn);
                    }
                    else
                    {
                          if (await EnsureServingIndexReadyAsync(c.bl))
                          {
                              await ShowWarningAsync(c.bp);

                              await LogMessageAsync(c.bq);
                          }
                          else
                          {
                              await ShowWarningAsync(c.br);
                          }
                    }
              }
              catch (Exception e)
              {
                    await LogExceptionAsync(c.bi, e);
              }

              return RedirectToConfigure();
        }

        /// <summary>
        /// Runs one loading step for the settings page. Any exception is added to model.LoadErrors,
        /// prefixed by area, and logged with its full details, so the caller's later steps still
        /// run.
        /// </summary>
        private async Task SafeExecuteAsync(ConfigurationModel model, string area, Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception e)
            {
                model.LoadErrors.Add(area + c.bu + e.Message);

                await LogMessageAsync(c.bv + area + c.bw + e);
            }
        }
    }
}
