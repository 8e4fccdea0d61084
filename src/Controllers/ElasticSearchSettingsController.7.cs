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
        var initialErrors = ModelState.ErrorCount;

        var query = (model.NewGoldenQuery ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(query))
            await AddModelErrorAsync(ElasticSearchLocaleResources.Prefix + "GoldenQueries.Query", ElasticSearchLocaleResources.Prefix + "GoldenQueries.Query.Required");
        else if (query.Length > 400)
            await AddModelErrorAsync(ElasticSearchLocaleResources.Prefix + "GoldenQueries.Query", ElasticSearchLocaleResources.Prefix + "GoldenQueries.Query.TooLong", ToInvariantString(400));

        var expectedProductStrings = new List<string>();
        var expectedProductIds = ParseProductIds(model.NewGoldenExpectedIds, expectedProductStrings);

        if (expectedProductStrings.Any())
            await AddModelErrorAsync(ElasticSearchLocaleResources.Prefix + "GoldenQueries.Expected", ElasticSearchLocaleResources.Prefix + "GoldenQueries.Expected.Invalid", string.Join(", ", expectedProductStrings));
        else if (string.IsNullOrEmpty(expectedProductIds))
            await AddModelErrorAsync(ElasticSearchLocaleResources.Prefix + "GoldenQueries.Expected", ElasticSearchLocaleResources.Prefix + "GoldenQueries.Expected.Required");
        else if (expectedProductIds.Length > 2000)
            await AddModelErrorAsync(ElasticSearchLocaleResources.Prefix + "GoldenQueries.Expected", ElasticSearchLocaleResources.Prefix + "GoldenQueries.Expected.TooLong");

        var notes = (model.NewGoldenNotes ?? string.Empty).Trim();
        if (notes.Length > 1000)
            notes = notes[..1000];

        var stores = await _storeService.GetAllStoresAsync();
        if (stores.All(s => s.Id != model.NewGoldenStoreId))
        {
            var storeLabel = await GetResourceAsync(ElasticSearchLocaleResources.Prefix + "GoldenQueries.Store");
            await AddModelErrorAsync(ElasticSearchLocaleResources.Prefix + "GoldenQueries.Store", ElasticSearchLocaleResources.Prefix + "GoldenQueries.Invalid", storeLabel);
        }

        var languages = await _languageService.GetAllLanguagesAsync(true);
        if (languages.All(l => l.Id != model.NewGoldenLanguageId))
        {
            var languageLabel = await GetResourceAsync(ElasticSearchLocaleResources.Prefix + "GoldenQueries.Language");
            await AddModelErrorAsync(ElasticSearchLocaleResources.Prefix + "GoldenQueries.Language", ElasticSearchLocaleResources.Prefix + "GoldenQueries.Invalid", languageLabel);
        }

        if (ModelState.ErrorCount > initialErrors)
            return await Configure(model);

        try
        {
            var nextDisplayOrder = await _elasticGoldenQueryRepository.Table
                .OrderByDescending(q => q.DisplayOrder)
                .Select(q => q.DisplayOrder)
                .FirstOrDefaultAsync();

            await _elasticGoldenQueryRepository.InsertAsync(new ElasticGoldenQuery
            {
                Query = query,
                StoreId = model.NewGoldenStoreId,
                LanguageId = model.NewGoldenLanguageId,
                ExpectedProductIds = expectedProductIds,
                Notes = notes,
                DisplayOrder = nextDisplayOrder + 1
            });

            await NotifySuccessAsync(ElasticSearchLocaleResources.Prefix + "GoldenQueries.Saved");
        }
        catch (Exception ex)
        {
            await LogErrorAsync(ElasticSearchLocaleResources.Prefix + "GoldenQueries.SaveError", ex);
        }

        return RedirectToConfigure();
    }

    private async Task<IList<SelectListItem>> BuildBoostItemsAsync(IEnumerable<int> values, string localePrefix)
    {
        var result = new List<SelectListItem>();

        foreach (var value in values)
        {
            var str = ToInvariantString(value);

            result.Add(new SelectListItem
            {
                Value = str,
                Text = await GetResourceAsync(localePrefix + str)
            });
        }

        return result;
    }
}
