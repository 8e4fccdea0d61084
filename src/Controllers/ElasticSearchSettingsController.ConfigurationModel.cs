/*
 * Fills a ConfigurationModel with every dropdown, label and status the settings page shows. It
 * then replaces console and new-golden-query selections that do not point at an existing store,
 * published language or known page type. Lookup lists come from fixed id sets paired with
 * localized resources, and sort labels are resolved once and reused for the saved sort rows.
 * Connection info, settings cache clearing and index info each run inside SafeExecuteAsync, so a
 * failure there becomes a load error on the model instead of aborting the page. Query reports
 * receive the store and language name maps built at the start.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Models;
using MelveVo.Plugin.Search.Elastic.Services;
using MelveVo.Plugin.Search.Elastic.Services.Sorting;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Search.Elastic.Controllers;

public partial class ElasticSearchSettingsController : BaseAdminController
{
    private async Task PrepareConfigurationModelAsync(ConfigurationModel model)
    {
        Language workingLanguage = await _workContext.GetWorkingLanguageAsync();
        IList<Language> languages = await _languageService.GetAllLanguagesAsync(true);
        // Published languages feed the language pickers and the fallback language; the full list
        // still drives the name map below.
        List<Language> publishedLanguages = languages.Where((Language language) => language.Published).ToList();
        IList<Store> stores = await _storeService.GetAllStoresAsync();

        // Covers unpublished languages too, so report and index labels still name a language that
        // has since been unpublished.
        Dictionary<int, string> languageNames = languages.ToDictionary((Language language) => language.Id, (Language language) => language.Name);

        Dictionary<int, string> storeNames = stores.ToDictionary((Store store) => store.Id, (Store store) => store.Name);

        // Each list pairs a fixed id set with a localized resource whose key is the given prefix
        // plus the id.
        model.AvailableScopes = await GetSelectListAsync(EncryptedStrings.Get("", 60913), ScopeIds);
        model.AvailableAuthTypes = await GetSelectListAsync(EncryptedStrings.Get("", 63124), AuthTypeIds);
        model.AvailableDescriptionSearchModes = await GetSelectListAsync(EncryptedStrings.Get("", 62077), DescriptionSearchModeIds);
        model.AvailableNewestDateSources = await GetSelectListAsync(EncryptedStrings.Get("", 60241), NewestDateSourceIds);
        model.AvailablePageTypes = await GetSelectListAsync(EncryptedStrings.Get("", 60909), PageTypeIds);

        model.AvailableSorts = [];
        // Each sort name is fetched once and then reused for the saved rows below, so it is not
        // looked up a second time.
        Dictionary<int, string> sortNames = [];
        foreach (int sortId in ZendatraSortIds.All)
        {
            sortNames[sortId] = await GetSortOptionNameAsync(sortId, workingLanguage.Id);
            model.AvailableSorts.Add(new SelectListItem
            {
                Value = FormatNumber(sortId), Text = sortNames[sortId]
            });
        }

        foreach (SortOptionRowModel row in model.SortOptions)
        {
            // A row whose SortId is not in ZendatraSortIds.All gets a numeric label; for example,
            // a row with SortId 99 shows "99".
            row.Label = (sortNames.TryGetValue(row.SortId, out string value) ? value : FormatNumber(row.SortId));
        }

        model.AvailableStores = stores.Select((Store store) => new SelectListItem
        {
            Value = FormatNumber(store.Id), Text = store.Name
        }).ToList();
        model.AvailableLanguages = publishedLanguages.Select((Language language) => new SelectListItem
        {
            Value = FormatNumber(language.Id), Text = language.Name
        }).ToList();

        // The synonym language list gets one extra leading entry ahead of the published languages.
        model.AvailableSynonymLanguages = [new SelectListItem
        {
            Value = EncryptedStrings.Get("", 61144), Text = await GetFormattedStringAsync(EncryptedStrings.Get("", 61952))
        }];

        foreach (Language language in publishedLanguages)
        {
            model.AvailableSynonymLanguages.Add(new SelectListItem
            {
                Value = FormatNumber(language.Id), Text = language.Name
            });
        }

        // A failure while loading connection details becomes a load error on the model, and the
        // page still renders.
        await SafeExecuteAsync(model, EncryptedStrings.Get("", 61664), async delegate
        {
            await PrepareConnectionInfoAsync(model);
        });

        // Fallbacks for invalid selections are the first store, or 0 when there are none, and the
        // working language if it is published, else the first published language, else 0.
        int newStoreId = stores.FirstOrDefault()?.Id ?? 0;
        int languageId = (publishedLanguages.Any((Language language) => language.Id == workingLanguage.Id) ? workingLanguage.Id : (publishedLanguages.FirstOrDefault()?.Id ?? 0));

        // Stale ids, such as a store that no longer exists, are replaced so each dropdown starts
        // on an existing entry where one exists.
        if (!PageTypeIds.Contains(model.ConsolePageTypeId))
        {
            model.ConsolePageTypeId = (int)ListingPageType.Search;
        }

        if (!storeNames.ContainsKey(model.ConsoleStoreId))
        {
            model.ConsoleStoreId = newStoreId;
        }

        if (!publishedLanguages.Any((Language language) => language.Id == model.ConsoleLanguageId))
        {
            model.ConsoleLanguageId = languageId;
        }

        if (!storeNames.ContainsKey(model.NewGoldenStoreId))
        {
            model.NewGoldenStoreId = newStoreId;
        }

        if (!publishedLanguages.Any((Language language) => language.Id == model.NewGoldenLanguageId))
        {
            model.NewGoldenLanguageId = languageId;
        }

        // The view gets an empty list rather than null when the model carries no role ids.
        model.ConsoleRoleIds ??= new List<int>();

        await SafeExecuteAsync(model, EncryptedStrings.Get("", 58055), async delegate
        {
            await _settingService.ClearCacheAsync();
        });

        // This runs outside SafeExecuteAsync, so an exception here propagates to the caller
        // instead of becoming a load error.
        await PrepareQueryReportsAsync(model, storeNames, languageNames);

        await SafeExecuteAsync(model, EncryptedStrings.Get("", 61384), async delegate
        {
            // The timeout source is disposed when the delegate ends, whether the index info loads
            // or throws.
            using var timeoutSource = CreateRequestTimeout();
            await PrepareIndexInfoAsync(model, timeoutSource, languageNames);
        });
    }
}
