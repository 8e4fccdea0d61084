using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using MelveVo.Plugin.Search.Elastic.Logger;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Task = System.Threading.Tasks.Task;

namespace MelveVo.Plugin.Search.Elastic.Controllers
{
    public partial class ElasticSearchSettingsController : BaseAdminController
    {
        private async Task ShowWarningAsync(string name, object[] args)
        {
            this.glx.WarningNotification(await this.GetFormattedStringAsync(name, args), true);
        }

        private async Task ValidateAllowedValueAsync(
          int[] allowed,
          int value,
          string field)
        {
            if (!((IEnumerable<int>)allowed).Contains<int>(value))
                await this.ab(field, "Admin.Validation.ValueNotAllowed", new object[]
                {
                    await this.b(field)
                });
        }

        private async Task ValidateRangeAsync(
          int value,
          int min,
          int max,
          string field)
        {
            if (value < min || value > max)
                await this.ab(field, "Admin.Validation.IntegerOutOfRange", new object[]
                {
                    await this.b(field),
                    ElasticSearchSettingsController.p(min),
                    ElasticSearchSettingsController.p(max)
                });
        }

        private async Task ValidateRangeAsync(
          Decimal value,
          Decimal min,
          Decimal max,
          string field)
        {
            if (value < min || value > max)
                await this.ab(field, "Admin.Validation.DecimalOutOfRange", new object[]
                {
                    await this.b(field),
                    min.ToString(CultureInfo.InvariantCulture),
                    max.ToString(CultureInfo.InvariantCulture)
                });
        }

        private enum SettingsMode
        {
            First,
            Second,
            Third,
        }
    }
}
