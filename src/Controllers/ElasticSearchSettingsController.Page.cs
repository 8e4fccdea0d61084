/*
 * Shows and saves the plug-in's admin configuration page. A GET fills a new model from the stored
 * settings and from a chain of diagnostic preparers. A save posts through validation and then
 * either shows the posted model again with its errors, or notifies success and redirects so that a
 * reload does not repost the form. The admin's store scope is read once per request into a field,
 * and later setting reads in the same request depend on it, so it must be loaded before them.
 * Helpers below clean posted values and ask the engine for cluster health and for the state of the
 * serving index.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Models;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Sorting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Search.Elastic.Controllers;

/// <summary>
/// The configuration page itself: showing it, saving its settings, and showing it again with
/// the results of an action.
/// </summary>
public partial class ElasticSearchSettingsController : BaseAdminController
{
    /// <summary>
    /// Longest unit token accepted. A longer entry is reported as unknown, not shortened.
    /// </summary>
    private const int MAX_UNIT_TOKEN_LENGTH = 20;
    private const string PemBegin = "-----BEGIN CERTIFICATE-----";
    private const string PemEnd = "-----END CERTIFICATE-----";

    /// <summary>
    /// Every defined value of each enum, handed to ValidateAllowedValueAsync as the only ids that a
    /// posted field may take.
    /// </summary>
    private static readonly int[] ScopeIds = Enum.GetValues<ElasticScopeMode>().Cast<int>().ToArray();
    private static readonly int[] AuthTypeIds = Enum.GetValues<EngineAuthType>().Cast<int>().ToArray();
    private static readonly int[] DescriptionSearchModeIds = Enum.GetValues<DescriptionSearchMode>().Cast<int>().ToArray();
    private static readonly int[] NewestDateSourceIds = Enum.GetValues<NewestDateSource>().Cast<int>().ToArray();
    /// <summary>
    /// Listing page types in a fixed order, listed by hand rather than taken from the enum.
    /// </summary>
    private static readonly int[] PageTypeIds =
    [
        (int)ListingPageType.Category, (int)ListingPageType.Manufacturer, (int)ListingPageType.Vendor,
        (int)ListingPageType.Tag, (int)ListingPageType.Search
    ];

    /// <summary>A normalized certificate fingerprint: the hex SHA-256 the engine connection computes.</summary>
    private static readonly Regex FingerprintRegex = new(@"^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Set by LoadStoreScopeAsync. GetSettingValueAsync reads ScopeId from it, so calling that
    /// method before the scope is loaded throws a NullReferenceException.
    /// </summary>
    private StoreScope _storeScope;

    /// <summary>
    /// Wrapping the id in a record lets "not loaded" be null, apart from the all-stores scope id 0.
    /// </summary>
    private sealed record StoreScope(int ScopeId);

    #region Methods

    /// <summary>
    /// Needs the manage-settings permission. The page is shown for a new model, so nothing from an
    /// earlier post is carried over.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure()
    {
        return await ShowSettingPageAsync(new ConfigurationModel());
    }

    /// <summary>
    /// Bound to the Configure form only when the posted form contains the key "save". The other
    /// buttons on the same form reach the other Configure actions.
    /// </summary>
    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("save")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Save(ConfigurationModel model)
    {
        // When validation fails, nothing has been saved yet. The posted model is shown again so
        // that the admin's entries and the model-state errors stay on the page.
        if (!await ValidateAndSaveAsync(model))
            return await ShowSettingPageAsync(model);

        // Success ends in a notification and a redirect, so reloading the page does not post the
        // form again.
        await NotifySuccessAsync(ElasticDefaults.AdminLocalePrefix + "Saved");
        return RedirectToConfigure();
    }

    #endregion

    #region Page model

    /// <summary>One row per known sort, ticked and ordered as the stored lists say.</summary>
    private void NormalizeSortOptions(ConfigurationModel model)
    {
        // Reads one page's stored list. ParseList's result is used as it is whenever it holds any
        // id.
        IList<int> Listed(string value, int defaultSortId)
        {
            // Example: with no stored ids and a default sort equal to ZendatraSortIds.Position,
            // the fallback is [default, Position], and Distinct leaves a single id.
            var ids = ZendatraSortIds.ParseList(value);
            // An empty list offers the page's default sort and the position sort, as the sort catalog does.
            return ids.Any() ? ids : new[] { defaultSortId, ZendatraSortIds.Position }.Distinct().ToList();
        }

        var search = Listed(_settings.SearchSortOptions, _settings.SearchDefaultSort);
        var category = Listed(_settings.CategorySortOptions, _settings.CategoryDefaultSort);
        var manufacturer = Listed(_settings.ManufacturerSortOptions, _settings.ManufacturerDefaultSort);
        var vendor = Listed(_settings.VendorSortOptions, _settings.VendorDefaultSort);
        var tag = Listed(_settings.TagSortOptions, _settings.TagDefaultSort);

        // One row for every id in ZendatraSortIds.All, ticked or not. Each page column is ticked
        // when that page's list holds the id, and it takes the id's place from PositionOf. Only
        // the manufacturer column has an Allow flag, and that flag is false for ids that
        // IsReservedSortId marks.
        model.SortOptions = ZendatraSortIds.All.Select(sortId => new SortOptionRowModel
        {
            SortId = sortId,
            Search = search.Contains(sortId),
            SearchPosition = PositionOf(search, sortId),
            Category = category.Contains(sortId),
            CategoryPosition = PositionOf(category, sortId),
            Manufacturer = manufacturer.Contains(sortId),
            ManufacturerPosition = PositionOf(manufacturer, sortId),
            AllowManufacturer = PageScopeContainsSortId(sortId, ListingPageType.Manufacturer),
            Vendor = vendor.Contains(sortId),
            VendorPosition = PositionOf(vendor, sortId),
            Tag = tag.Contains(sortId),
            TagPosition = PositionOf(tag, sortId)
        }).ToList();
    }

    /// <summary>Copies the stored settings into the model, then runs every preparer of the page.</summary>
    private async Task PrepareSettingModelAsync(ConfigurationModel model)
    {
        // The copies are one-to-one, except that the password and API key never go back to the
        // page. HasPassword and HasApiKey only say whether a value is stored.
        var settings = _settings;
        model.Enabled = settings.Enabled;
        model.AutoRebuild = settings.AutoRebuild;
        model.MassChangeRebuildThreshold = settings.MassChangeRebuildThreshold;
        model.ServerUrls = settings.ServerUrls;
        model.CloudId = settings.CloudId;
        model.AuthTypeId = settings.AuthTypeId;
        model.UserName = settings.UserName;
        model.HasPassword = !string.IsNullOrEmpty(settings.Password);
        model.HasApiKey = !string.IsNullOrEmpty(settings.ApiKey);
        model.CertificateFingerprint = settings.CertificateFingerprint;
        model.CaCertificatePem = settings.CaCertificatePem;
        model.IndexPrefix = settings.IndexPrefix;
        model.SearchTimeoutMs = settings.SearchTimeoutMs;
        model.AutocompleteTimeoutMs = settings.AutocompleteTimeoutMs;
        model.BulkTimeoutMs = settings.BulkTimeoutMs;
        model.ScopeId = settings.ScopeId;
        model.MaxPageSize = settings.MaxPageSize;
        model.MaxProviderResults = settings.MaxProviderResults;
        model.AutocompleteShowSku = settings.AutocompleteShowSku;
        model.AutocompleteShowPrice = settings.AutocompleteShowPrice;
        model.FacetsWidgetZone = settings.FacetsWidgetZone;
        model.MaxFacetValues = settings.MaxFacetValues;
        model.DescriptionSearchModeId = settings.DescriptionSearchModeId;
        model.SearchMetaKeywords = settings.SearchMetaKeywords;
        model.NameBoost = settings.NameBoost;
        model.BrandBoost = settings.BrandBoost;
        model.CategoryBoost = settings.CategoryBoost;
        model.TagBoost = settings.TagBoost;
        model.SpecBoost = settings.SpecBoost;
        model.KeywordBoost = settings.KeywordBoost;
        model.VariantBoost = settings.VariantBoost;
        model.ShortDescriptionBoost = settings.ShortDescriptionBoost;
        model.FullDescriptionBoost = settings.FullDescriptionBoost;
        model.PopularityWeight = settings.PopularityWeight;
        model.InStockBoost = settings.InStockBoost;
        model.MaxBusinessBoost = settings.MaxBusinessBoost;
        model.EnableFuzzyStage = settings.EnableFuzzyStage;
        model.EnableRelaxedStage = settings.EnableRelaxedStage;
        model.EnableInfixStage = settings.EnableInfixStage;
        model.EnableDidYouMean = settings.EnableDidYouMean;
        model.UnitTokens = settings.UnitTokens;
        model.ExactCodeRedirect = settings.ExactCodeRedirect;
        model.LogZeroResults = settings.LogZeroResults;
        model.SearchDefaultSort = settings.SearchDefaultSort;
        model.CategoryDefaultSort = settings.CategoryDefaultSort;
        model.ManufacturerDefaultSort = settings.ManufacturerDefaultSort;
        model.VendorDefaultSort = settings.VendorDefaultSort;
        model.TagDefaultSort = settings.TagDefaultSort;
        model.OutOfStockLast = settings.OutOfStockLast;
        model.NewestDateSourceId = settings.NewestDateSourceId;
        model.BestSellersHalfLifeDays = settings.BestSellersHalfLifeDays;
        model.BestSellersWindowDays = settings.BestSellersWindowDays;
        model.BestSellersCountPending = settings.BestSellersCountPending;
        model.PerStoreStats = settings.PerStoreStats;
        model.StatsReadyMinUnits = settings.StatsReadyMinUnits;
        model.StatsReadyMinProducts = settings.StatsReadyMinProducts;
        model.RatingPrior = settings.RatingPrior;
        model.RatingMinReviews = settings.RatingMinReviews;
        model.showDebugInfo = settings.showDebugInfo;
        model.SerialNumber = settings.SerialNumber;

        // The scope must be loaded before anything reads settings through GetSettingValueAsync.
        // The active scope id is also put into the model.
        await LoadStoreScopeAsync();
        model.ActiveStoreScopeConfiguration = _storeScope.ScopeId;

        // Passing true includes hidden languages, unlike the published-only list that
        // LoadModelAsync builds.
        var languageNames = (await _languageService.GetAllLanguagesAsync(true)).ToDictionary(language => language.Id, language => language.Name);
        await PrepareProviderInfoAsync(model, languageNames);
        await PrepareConfigurationModelAsync(model);
        // These four preparers run one after another, each wrapped in SafeExecuteAsync under its
        // own method name. The two calls above them are not wrapped.
        await SafeExecuteAsync(model, nameof(LoadModelAsync), () => LoadModelAsync(model));
        await SafeExecuteAsync(model, nameof(PrepareStatusModelAsync), () => PrepareStatusModelAsync(model));
        await SafeExecuteAsync(model, nameof(PrepareModelAsync), () => PrepareModelAsync(model));
        await SafeExecuteAsync(model, nameof(PreparePendingInfoAsync), () => PreparePendingInfoAsync(model));
        // Runs after every preparer, so it sees the fully filled model.
        await LogConfigurationWarningsAsync(model);
    }

    /// <summary>Reads the admin's active store scope, which the setting reads of the diagnostics use.</summary>
    private async Task LoadStoreScopeAsync()
    {
        // The platform's active store scope is 0 when the admin works with all stores.
        var storeContext = HttpContext.RequestServices.GetRequiredService<IStoreContext>();
        _storeScope = new StoreScope(await storeContext.GetActiveStoreScopeConfigurationAsync());
    }

    /// <summary>
    /// Reads a bool setting for the loaded store scope. The final true makes the platform fall back
    /// to the all-stores value when the store has no value of its own.
    /// </summary>
    private Task<bool> GetSettingValueAsync(string key, bool defaultValue)
        => _settingService.GetSettingByKeyAsync(key, defaultValue, _storeScope.ScopeId, true);

    private async Task PrepareConnectionInfoAsync(ConfigurationModel model)
    {
        // The timeout source is disposed when this method returns, after PrepareEngineInfoAsync
        // has finished with it.
        using var timeoutSource = CreateRequestTimeout();
        await PrepareEngineInfoAsync(model, timeoutSource);
    }

    /// <summary>The label of a model field, from the resource its display name reads.</summary>
    private Task<string> GetFieldLabelAsync(string field)
        => _localizationService.GetResourceAsync(ElasticDefaults.AdminLocalePrefix + field);

    /// <summary>
    /// Rollback is offered whenever a previous index name is known. The alias name does not change
    /// the answer.
    /// </summary>
    private static bool IsRollbackAvailable(string previousIndex, string aliasName) => !string.IsNullOrEmpty(previousIndex);

    /// <summary>Brand sorts are not offered on a manufacturer's own page.</summary>
    private static bool PageScopeContainsSortId(int sortId, ListingPageType pageType)
        => pageType != ListingPageType.Manufacturer || !IsReservedSortId(sortId);

    /// <summary>
    /// Overload of the check above that takes a row and passes on its SortId.
    /// </summary>
    private static bool PageScopeContainsSortId(SortOptionRowModel row, ListingPageType pageType)
        => PageScopeContainsSortId(row.SortId, pageType);

    #endregion

    #region Engine checks

    /// <summary>The cluster's health as the engine reports it; Unreachable when it cannot be asked.</summary>
    private async Task<ClusterHealthState> GetClusterHealthAsync(string failureName)
    {
        // Any exception is logged, shown to the admin under failureName, and reported as
        // Unreachable. This covers a timeout, a transport error, a body that is not JSON, and a
        // body without a status property.
        try
        {
            using var timeoutSource = CreateRequestTimeout();
            var response = await _engineClient.SendAsync(EngineRequest.Get("_cluster/health"), timeoutSource.Token);
            // A response that is not a success is reported as Unreachable, without a log entry or
            // a banner.
            if (!response.IsSuccess)
                return ClusterHealthState.Unreachable;

            using var document = JsonDocument.Parse(response.Body);
            // Any status other than green or yellow maps to Red. That includes red, an unknown
            // word and a JSON null.
            return document.RootElement.GetProperty("status").GetString() switch
            {
                "green" => ClusterHealthState.Green,
                "yellow" => ClusterHealthState.Yellow,
                _ => ClusterHealthState.Red
            };
        }
        catch (Exception exception)
        {
            await LogExceptionAsync(failureName, exception);
            return ClusterHealthState.Unreachable;
        }
    }

    /// <summary>Whether the alias serves an index that the plug-in can search.</summary>
    private async Task<bool> EnsureServingIndexReadyAsync(string failureName)
    {
        try
        {
            // A thrown error counts as not ready, after it has been logged and shown to the admin.
            return await _indexManager.IsServingAsync();
        }
        catch (Exception exception)
        {
            await LogExceptionAsync(failureName, exception);
            return false;
        }
    }

    #endregion

    #region Setting values

    /// <summary>The server URLs the engine client accepts, one per entry, comma separated.</summary>
    private static Task<string> NormalizeServerUrlsAsync(string value)
    {
        return Task.FromResult(string.Join(",", EngineClient.ParseServerUrls(value).Select(uri => uri.ToString().TrimEnd('/'))));
    }

    /// <summary>Parses a list of unit tokens, collecting the entries that are not a short word.</summary>
    private static string NormalizeUnitTokens(string value, IList<string> unknown)
    {
        // Null or blank input returns an empty string and adds nothing to unknown.
        var tokens = new List<string>();
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // Splits on commas, semicolons, spaces, tabs and line breaks. Example: "KG, ml;kg 5l"
        // keeps kg and ml, drops the second kg as a duplicate, and adds 5l to unknown because it
        // holds a digit. The result is "kg,ml".
        foreach (string part in value.Split(new[] { ',', ';', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Lowercasing with the invariant culture makes duplicate detection case-insensitive
            // and keeps the stored list in lowercase.
            string token = part.Trim().ToLowerInvariant();
            if (token.Length > MAX_UNIT_TOKEN_LENGTH || !token.All(char.IsLetter))
                unknown.Add(token);
            else if (!tokens.Contains(token))
                tokens.Add(token);
        }

        return string.Join(",", tokens);
    }

    #endregion
}
