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
                    if (av.Enabled)
                    {
                        var dt = DateTime.UtcNow;

                        av.Enabled = false;

                        await glv.SaveSettingAsync(av, x => x.Enabled);

                        await z();

                        await d(c.f);

                        try
                        {
                              await bc.SetDateAsync(c.bd, dt);
                        }
                        catch (Exception e)
                        {
                              await a(c.be + e.Message);
                        }

                        return h();
                    }

                    if (!aw.IsConfigured)
                    {
                        await f(c.bg);

                        return h();
                    }

                    av.Enabled = true;

                    await glv.SaveSettingAsync(av, x => x.Enabled);

                    await z();

                    ax.Invalidate();

                    await d(c.bh);

                    var t = await k(c.bi);

                    if (t == zt.b)
                    {
                          if (await ay.StartAsync(c.bj))
                          {
                              await e(c.bk);
                          }
                          else
                          {
                              await j(c.bl);

                              await e(c.bm);
                          }
                    }
                    else if (t == zt.c)
                    {
                          await j(c.bl);

                          await e(c.bn);
                    }
                    else
                    {
                          if (await j(c.bl))
                          {
                              await e(c.bp);

                              await a(c.bq);
                          }
                          else
                          {
                              await e(c.br);
                          }
                    }
              }
              catch (Exception e)
              {
                    await g(c.bi, e);
              }

              return h();
        }

        private async Task SafeExecuteAsync(Func<Task> action, ConfigurationModel model, string area)
        {
            try
            {
                await action();
            }
            catch (Exception e)
            {
                model.LoadErrors.Add(area + c.bu + e.Message);

                await a(c.bv + area + c.bw + e);
            }
        }
    }
}
