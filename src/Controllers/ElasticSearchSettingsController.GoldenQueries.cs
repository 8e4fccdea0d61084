/*
 * AddGoldenQuery validates the new golden query fields and collects every failure in ModelState
 * before deciding what to do. If any error was added, it redisplays the settings page with the
 * posted model. Otherwise it inserts the query after the current highest display order and
 * redirects. GetSelectListAsync builds dropdown items whose values are formatted ids and whose
 * text is localized from a prefix plus that id.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Infrastructure;
using MelveVo.Plugin.Search.Elastic.Models;
using MelveVo.Plugin.Search.Elastic.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Controllers;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Search.Elastic.Controllers;

public partial class ElasticSearchSettingsController : BaseAdminController
{
    [HttpPost]
    [FormValueRequired("save-new-golden-query")]
    public async Task<IActionResult> AddGoldenQuery(ConfigurationModel model)
    {
        // Only errors added after this point decide whether the form is redisplayed; errors
        // already in ModelState do not block the insert.
        var initialErrors = ModelState.ErrorCount;

        var query = (model.NewGoldenQuery ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(query))
            await AddModelErrorAsync(ElasticDefaults.AdminLocalePrefix + "GoldenQueries.Query", ElasticDefaults.AdminLocalePrefix + "GoldenQueries.Query.Required");
        else if (query.Length > MAX_QUERY_LENGTH)
            await AddModelErrorAsync(ElasticDefaults.AdminLocalePrefix + "GoldenQueries.Query", ElasticDefaults.AdminLocalePrefix + "GoldenQueries.Query.TooLong", FormatNumber(MAX_QUERY_LENGTH));

        var invalidExpectedIds = new List<string>();
        // Unparseable entries go into invalidExpectedIds; they are reported first, then an empty
        // result, then a normalized string longer than 2000 characters.
        var expectedProductIds = NormalizeIdList(model.NewGoldenExpectedIds, invalidExpectedIds);

        if (invalidExpectedIds.Any())
            await AddModelErrorAsync(ElasticDefaults.AdminLocalePrefix + "GoldenQueries.Expected", ElasticDefaults.AdminLocalePrefix + "GoldenQueries.Expected.Invalid", string.Join(", ", invalidExpectedIds));
        else if (string.IsNullOrEmpty(expectedProductIds))
            await AddModelErrorAsync(ElasticDefaults.AdminLocalePrefix + "GoldenQueries.Expected", ElasticDefaults.AdminLocalePrefix + "GoldenQueries.Expected.Required");
        else if (expectedProductIds.Length > 2000)
            await AddModelErrorAsync(ElasticDefaults.AdminLocalePrefix + "GoldenQueries.Expected", ElasticDefaults.AdminLocalePrefix + "GoldenQueries.Expected.TooLong");

        var notes = (model.NewGoldenNotes ?? string.Empty).Trim();
        // Long notes are cut to 1000 characters rather than rejected.
        if (notes.Length > 1000)
            notes = notes[..1000];

        var stores = await _storeService.GetAllStoresAsync();
        if (stores.All(s => s.Id != model.NewGoldenStoreId))
        {
            var storeLabel = await GetFormattedStringAsync(ElasticDefaults.AdminLocalePrefix + "GoldenQueries.Store");
            await AddModelErrorAsync(ElasticDefaults.AdminLocalePrefix + "GoldenQueries.Store", ElasticDefaults.AdminLocalePrefix + "GoldenQueries.Invalid", storeLabel);
        }

        // Unpublished languages are included, so they are accepted here, although the page
        // defaults pick only published ones.
        var languages = await _languageService.GetAllLanguagesAsync(true);
        if (languages.All(l => l.Id != model.NewGoldenLanguageId))
        {
            var languageLabel = await GetFormattedStringAsync(ElasticDefaults.AdminLocalePrefix + "GoldenQueries.Language");
            await AddModelErrorAsync(ElasticDefaults.AdminLocalePrefix + "GoldenQueries.Language", ElasticDefaults.AdminLocalePrefix + "GoldenQueries.Invalid", languageLabel);
        }

        if (ModelState.ErrorCount > initialErrors)
            return await ShowSettingPageAsync(model);

        try
        {
            // The highest DisplayOrder is read first, and an empty table yields 0, so the first
            // query gets 1; with a current maximum of 5, the new query gets 6.
            var nextDisplayOrder = await _goldenQueryRepository.Table
                .OrderByDescending(q => q.DisplayOrder)
                .Select(q => q.DisplayOrder)
                .FirstOrDefaultAsync();

            await _goldenQueryRepository.InsertAsync(new ElasticGoldenQuery
            {
                Query = query,
                StoreId = model.NewGoldenStoreId,
                LanguageId = model.NewGoldenLanguageId,
                ExpectedProductIds = expectedProductIds,
                Notes = notes,
                DisplayOrder = nextDisplayOrder + 1
            });

            await NotifySuccessAsync(ElasticDefaults.AdminLocalePrefix + "GoldenQueries.Saved");
        }
        catch (Exception ex)
        {
            // A failed insert is logged, and the action still redirects rather than redisplaying
            // the posted form.
            await LogErrorAsync(ElasticDefaults.AdminLocalePrefix + "GoldenQueries.SaveError", ex);
        }

        return RedirectToConfigure();
    }

    /// <summary>
    /// For example, the value 3 gets the text of the resource named localePrefix + "3".
    /// </summary>
    private async Task<IList<SelectListItem>> GetSelectListAsync(string localePrefix, IEnumerable<int> values)
    {
        var result = new List<SelectListItem>();

        foreach (var value in values)
        {
            var str = FormatNumber(value);

            result.Add(new SelectListItem
            {
                Value = str,
                Text = await GetFormattedStringAsync(localePrefix + str)
            });
        }

        return result;
    }
}
