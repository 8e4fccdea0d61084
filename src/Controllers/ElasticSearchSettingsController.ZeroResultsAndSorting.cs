/*
 * Clears recorded zero-result searches and supplies the shared helpers that the other controller
 * parts rely on: building a sort order from the posted sort rows, re-rendering the settings page,
 * localized message formatting, checking whether the search index is serving, and resolving
 * display names for sort options. The sort and serving helpers report problems as model errors or
 * warnings and return null or a state value, so callers must check those results.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Models;
using MelveVo.Plugin.Search.Elastic.Services;
using MelveVo.Plugin.Search.Elastic.Services.Sorting;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Search.Elastic.Controllers
{
    public partial class ElasticSearchSettingsController : BaseAdminController
    {
        [HttpPost]
        [ValidateAntiForgeryToken]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public virtual async Task<IActionResult> ClearZeroResults()
        {
            try
            {
                // Deletes every zero-result row whose Id is positive and reports the returned
                // count.
                var deletedCount = await _zeroResultRepository.DeleteAsync(g => g.Id > 0);
                await NotifySuccessAsync("Zendatra.Elastic.ZeroResults.Deleted", FormatNumber(deletedCount));
            }
            catch (Exception ex)
            {
                await LogExceptionAsync("Zendatra.Elastic.ZeroResults.DeleteError", ex);
            }

            return RedirectToConfigure();
        }

        private async Task<string> GetSortOrderValueAsync(ConfigurationModel model, ListingPageType pageType,
            Func<SortOptionRowModel, bool> isSelected, Func<SortOptionRowModel, int?> getPosition,
            int defaultSortId, string defaultField)
        {
            var displayOrder = ZendatraSortIds.All.ToList();

            // Keeps the selected rows that apply to this page type and orders them by their
            // position, with rows lacking a position last. Ties follow the order of
            // ZendatraSortIds.All. With ids 5, 0 and 10 at positions 2, none and 1, the joined
            // text is "10,5,0" before parsing.
            var sortIds = (model.SortOptions ?? new List<SortOptionRowModel>())
                .Where(row => isSelected(row))
                .Where(row => PageScopeContainsSortId(row, pageType))
                .OrderBy(row => getPosition(row) ?? int.MaxValue)
                .ThenBy(row => displayOrder.IndexOf(row.SortId))
                .Select(row => FormatNumber(row.SortId))
                .ToList();

            var orderValue = ZendatraSortIds.ParseList(string.Join(",", sortIds));

            var pageTypeName = await GetFormattedStringAsync("Zendatra.Elastic.ListingPageType." + FormatNumber((int)pageType));

            // Both failures add an error under the default-sort field and return null; the default
            // sort must be among the chosen ids.
            if (!orderValue.Any())
            {
                await AddModelErrorAsync(defaultField, "Zendatra.Elastic.SortOptions.NoneSelected", pageTypeName);
                return null;
            }
            else if (!orderValue.Contains(defaultSortId))
            {
                await AddModelErrorAsync(defaultField, "Zendatra.Elastic.SortOptions.DefaultNotSelected", pageTypeName);
                return null;
            }

            return string.Join(",", orderValue.Select(FormatNumber));
        }

        private async Task<IActionResult> ShowSettingPageAsync(ConfigurationModel model)
        {
            // Sort options are normalized before the model is prepared, and both run before the
            // view is rendered, so the same page comes back for a validation error or a tool
            // result.
            NormalizeSortOptions(model);
            await PrepareSettingModelAsync(model);

            return View(CONFIGURE_VIEW_PATH, model);
        }

        private async Task DisplayFormattedErrorMessageAsync(string name, params object[] args)
        {
            var errorMessage = await GetFormattedStringAsync(name, args);
            _notificationService.ErrorNotification(errorMessage);
        }

        private async Task<string> GetFormattedStringAsync(string name, params object[] args)
        {
            var str = await _localizationService.GetResourceAsync(name);
            // Formatting uses the invariant culture. A resource with more placeholders than
            // arguments makes string.Format throw a FormatException.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, str, args);
        }

        private async Task<ServingState> GetServingStateAsync(string action)
        {
            // The index counts as serving either when it says so or when it gives no reason for
            // not serving.
            if (await _indexManager.IsServingAsync())
                return ServingState.Serving;

            var reason = await _indexManager.GetNotServingReasonAsync();
            if (reason == null)
                return ServingState.Serving;

            // Reasons are matched exactly and case-sensitively. For example, action "Reindex" with
            // reason "indexing" warns "Reindex postponed: indexing." and returns Busy, while any
            // other reason warns "failed" and returns NotServing.
            if (reason == "indexing" || reason == "reindexing" || reason == "starting")
            {
                await DisplayWarningAsync(action + " postponed: " + reason + ".");
                return ServingState.Busy;
            }

            await DisplayWarningAsync(action + " failed: " + reason + ".");
            return ServingState.NotServing;
        }

        private async Task<string> GetSortOptionNameAsync(int sortId, int languageId)
        {
            // The four built-in name and price sorts use the platform's localized enum text for
            // the requested language.
            if (sortId == (int)ProductSortingEnum.NameAsc
                || sortId == (int)ProductSortingEnum.NameDesc
                || sortId == (int)ProductSortingEnum.PriceAsc
                || sortId == (int)ProductSortingEnum.PriceDesc)
            {
                return await _localizationService.GetLocalizedEnumAsync((ProductSortingEnum)sortId, languageId);
            }

            var sortKey = FormatNumber(sortId);
            // Other sorts except Position first try a per-language "Zendatra.Sort.Options."
            // resource, which yields empty instead of logging when it is missing.
            if (sortId != (int)ProductSortingEnum.Position)
            {
                var name = await _localizationService.GetResourceAsync("Zendatra.Sort.Options." + sortKey, languageId,
                    logIfNotFound: false, defaultValue: string.Empty, returnEmptyIfNotFound: true);
                if (!string.IsNullOrEmpty(name))
                    return name;
            }

            // The last fallback, which Position always reaches, reads the admin resource without
            // the languageId argument.
            return await GetFormattedStringAsync("Zendatra.Elastic.SortOptions." + sortKey);
        }
    }
}
