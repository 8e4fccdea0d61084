/*
 * Shared validation helpers for the settings controller. Each validator checks one int or decimal
 * value and, when it fails, records a model error under the field name, using a localized message
 * whose first argument is the field's label. A warning helper formats a localized resource and
 * raises it as a warning notification.
 */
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
        private async Task ShowWarningAsync(string name, params object[] args)
        {
            _notificationService.WarningNotification(await GetFormattedStringAsync(name, args), true);
        }

        private async Task ValidateAllowedValueAsync(
          string field,
          int value,
          int[] allowed)
        {
            // Membership is an exact match against the allowed array; when it fails, the error
            // names only the field label.
            if (!allowed.Contains(value))
                await AddModelErrorAsync(field, "Admin.Validation.ValueNotAllowed", new object[]
                {
                    await GetFieldLabelAsync(field)
                });
        }

        private async Task ValidateRangeAsync(
          string field,
          int value,
          int min,
          int max)
        {
            // Both bounds are inclusive: with min 1 and max 10, the values 1 and 10 pass while 0
            // and 11 fail.
            if (value < min || value > max)
                await AddModelErrorAsync(field, "Admin.Validation.IntegerOutOfRange", new object[]
                {
                    await GetFieldLabelAsync(field),
                    FormatNumber(min),
                    FormatNumber(max)
                });
        }

        private async Task ValidateRangeAsync(
          string field,
          Decimal value,
          Decimal min,
          Decimal max)
        {
            // The bounds are written with the invariant culture, so 0.5 appears as "0.5" in every
            // UI language.
            if (value < min || value > max)
                await AddModelErrorAsync(field, "Admin.Validation.DecimalOutOfRange", new object[]
                {
                    await GetFieldLabelAsync(field),
                    min.ToString(CultureInfo.InvariantCulture),
                    max.ToString(CultureInfo.InvariantCulture)
                });
        }

        /// <summary>
        /// Three members with default values 0, 1 and 2.
        /// </summary>
        private enum SettingsMode
        {
            First,
            Second,
            Third,
        }
    }
}
