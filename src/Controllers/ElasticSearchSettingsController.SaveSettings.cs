/*
 * Checks a posted configuration model and writes it to the stored settings only when every check
 * passes. Validation runs in two passes: binding errors end it at once, and after that every field
 * check adds its errors, so the admin sees all problems together. Cleaned forms of the values
 * (trimmed, lowercased or normalized lists) are built during validation, and those are what get
 * saved. After the save it clears the settings cache, resets the engine connection, and warns when
 * a changed value needs a reindex.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Infrastructure;
using MelveVo.Plugin.Search.Elastic.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Search.Elastic.Controllers;

/// <summary>
/// Admin controller for the search plugin settings page.
/// </summary>
public partial class ElasticSearchSettingsController : BaseAdminController
{
    private async Task<bool> ValidateAndSaveAsync(ConfigurationModel model)
    {
        // Binding errors on the AutocompleteSourceOrder[...] entries are removed before the
        // validity test, so those errors alone never block a save.
        var names = ModelState.Keys.Where(k => k.StartsWith("AutocompleteSourceOrder[", StringComparison.Ordinal)).ToList();
        foreach (var name in names)
            ModelState.Remove(name);

        // Binding errors stop here, before any field check runs on values that may not have bound.
        if (!ModelState.IsValid)
            return false;

        var cleanedServerUrls = await NormalizeServerUrlsAsync(model.ServerUrls);
        var cleanedCloudId = (model.CloudId ?? string.Empty).Trim();
        // A non-empty cloud id needs a colon after at least one character. For example, "name:abc"
        // passes, while ":abc" and "abc" fail.
        if (cleanedCloudId.Length > 0 && cleanedCloudId.IndexOf(':') <= 0)
            await AddModelErrorAsync(nameof(model.CloudId), "Plugins.Search.Elastic.CloudIdInvalid");

        // Servers are required only when the stored settings have the plug-in enabled. Enabled is
        // not taken from the post and is not written below.
        if (_settings.Enabled && cleanedServerUrls.Length == 0 && cleanedCloudId.Length == 0)
            await AddModelErrorAsync(nameof(model.ServerUrls), "Plugins.Search.Elastic.ServersRequired");

        await ValidateAllowedValueAsync(nameof(model.AuthTypeId), model.AuthTypeId, AuthTypeIds);

        var cleanedUserName = (model.UserName ?? string.Empty).Trim();
        // Basic authentication needs a user name that is not empty after trimming.
        if (model.AuthTypeId == (int)EngineAuthType.Basic && cleanedUserName.Length == 0)
            await AddModelErrorAsync(nameof(model.UserName), "Plugins.Search.Elastic.UserNameRequiredForBasic");

        // A key counts when one is posted or one is already stored, unless the admin asked to
        // clear it. For example, ApiKey authentication with a stored key, an empty post and
        // ClearApiKey unticked passes.
        var hasApiKey = !model.ClearApiKey && (!string.IsNullOrWhiteSpace(model.ApiKey) || !string.IsNullOrEmpty(_settings.ApiKey));
        if (model.AuthTypeId == (int)EngineAuthType.ApiKey && !hasApiKey)
            await AddModelErrorAsync(nameof(model.ApiKey), "Plugins.Search.Elastic.ApiKeyRequired");

        // NormalizeFingerprint returns null for a value it rejects. Any other value it returns is
        // what gets saved.
        var cleanedFingerprint = NormalizeFingerprint(model.CertificateFingerprint);
        if (cleanedFingerprint is null)
            await AddModelErrorAsync(nameof(model.CertificateFingerprint), "Plugins.Search.Elastic.FingerprintInvalid");

        var cleanedCaPem = (model.CaCertificatePem ?? string.Empty).Trim();
        // A CA certificate, when given, must be at most 20000 characters long and contain both PEM
        // markers. The text between the markers is not checked here.
        if (cleanedCaPem.Length > 0 && (cleanedCaPem.Length > 20000 || !cleanedCaPem.Contains(PemBegin, StringComparison.Ordinal) || !cleanedCaPem.Contains(PemEnd, StringComparison.Ordinal)))
            await AddModelErrorAsync(nameof(model.CaCertificatePem), "Plugins.Search.Elastic.CaPemInvalid");

        // The prefix is lowercased before matching, so uppercase input is accepted and saved in
        // lowercase.
        var cleanedPrefix = (model.IndexPrefix ?? string.Empty).Trim().ToLowerInvariant();
        if (cleanedPrefix.Length > 0 && !IdentifierRegex.IsMatch(cleanedPrefix))
            await AddModelErrorAsync(nameof(model.IndexPrefix), "Plugins.Search.Elastic.IndexPrefixInvalid");

        // Timeouts in milliseconds: 100 to 30000 for search and autocomplete, and 1000 to 600000
        // for bulk.
        await ValidateRangeAsync(nameof(model.SearchTimeoutMs), model.SearchTimeoutMs, 100, 30000);
        await ValidateRangeAsync(nameof(model.AutocompleteTimeoutMs), model.AutocompleteTimeoutMs, 100, 30000);
        await ValidateRangeAsync(nameof(model.BulkTimeoutMs), model.BulkTimeoutMs, 1000, 600000);

        // CurrentStore is replaced with CurrentStoreLanguage before validation. ModelState is
        // updated too, so a page shown again after an error displays the replacement rather than
        // the posted value.
        if (model.ScopeId == (int)ElasticScopeMode.CurrentStore)
        {
            model.ScopeId = (int)ElasticScopeMode.CurrentStoreLanguage;
            var replacement = FormatNumber(model.ScopeId);
            ModelState.SetModelValue(nameof(model.ScopeId), replacement, replacement);
        }

        await ValidateAllowedValueAsync(nameof(model.ScopeId), model.ScopeId, ScopeIds);
        await ValidateRangeAsync(nameof(model.MaxPageSize), model.MaxPageSize, 1, 5000);
        await ValidateRangeAsync(nameof(model.MaxProviderResults), model.MaxProviderResults, 1, 10000);
        await ValidateAllowedValueAsync(nameof(model.DescriptionSearchModeId), model.DescriptionSearchModeId, DescriptionSearchModeIds);

        // Field boosts range from 0 to 100, and popularity and stock from 0 to 10.
        // MaxBusinessBoost starts at 1 instead of 0.
        await ValidateRangeAsync(nameof(model.NameBoost), model.NameBoost, 0, 100);
        await ValidateRangeAsync(nameof(model.BrandBoost), model.BrandBoost, 0, 100);
        await ValidateRangeAsync(nameof(model.CategoryBoost), model.CategoryBoost, 0, 100);
        await ValidateRangeAsync(nameof(model.TagBoost), model.TagBoost, 0, 100);
        await ValidateRangeAsync(nameof(model.SpecBoost), model.SpecBoost, 0, 100);
        await ValidateRangeAsync(nameof(model.KeywordBoost), model.KeywordBoost, 0, 100);
        await ValidateRangeAsync(nameof(model.VariantBoost), model.VariantBoost, 0, 100);
        await ValidateRangeAsync(nameof(model.ShortDescriptionBoost), model.ShortDescriptionBoost, 0, 100);
        await ValidateRangeAsync(nameof(model.FullDescriptionBoost), model.FullDescriptionBoost, 0, 100);
        await ValidateRangeAsync(nameof(model.PopularityWeight), model.PopularityWeight, 0, 10);
        await ValidateRangeAsync(nameof(model.InStockBoost), model.InStockBoost, 0, 10);
        await ValidateRangeAsync(nameof(model.MaxBusinessBoost), model.MaxBusinessBoost, 1, 10);

        var unknownUnitTokens = new List<string>();
        var cleanedUnitTokens = NormalizeUnitTokens(model.UnitTokens, unknownUnitTokens);
        // The rejected tokens are listed in the error message, separated by commas.
        if (unknownUnitTokens.Any())
            await AddModelErrorAsync(nameof(model.UnitTokens), "Plugins.Search.Elastic.UnknownUnitTokens", string.Join(", ", unknownUnitTokens));

        // Each call reads one page's tick and position from every row, together with that page's
        // posted default sort.
        var cleanedSearchSortOptions = await GetSortOrderValueAsync(model, ListingPageType.Search, row => row.Search, row => row.SearchPosition, model.SearchDefaultSort, nameof(ElasticSearchSettings.SearchSortOptions));
        var cleanedCategorySortOptions = await GetSortOrderValueAsync(model, ListingPageType.Category, row => row.Category, row => row.CategoryPosition, model.CategoryDefaultSort, nameof(ElasticSearchSettings.CategorySortOptions));
        var cleanedManufacturerSortOptions = await GetSortOrderValueAsync(model, ListingPageType.Manufacturer, row => row.Manufacturer, row => row.ManufacturerPosition, model.ManufacturerDefaultSort, nameof(ElasticSearchSettings.ManufacturerSortOptions));
        var cleanedVendorSortOptions = await GetSortOrderValueAsync(model, ListingPageType.Vendor, row => row.Vendor, row => row.VendorPosition, model.VendorDefaultSort, nameof(ElasticSearchSettings.VendorSortOptions));
        var cleanedTagSortOptions = await GetSortOrderValueAsync(model, ListingPageType.Tag, row => row.Tag, row => row.TagPosition, model.TagDefaultSort, nameof(ElasticSearchSettings.TagSortOptions));

        await ValidateAllowedValueAsync(nameof(model.NewestDateSourceId), model.NewestDateSourceId, NewestDateSourceIds);
        await ValidateRangeAsync(nameof(model.BestSellersHalfLifeDays), model.BestSellersHalfLifeDays, 1, 3650);
        await ValidateRangeAsync(nameof(model.BestSellersWindowDays), model.BestSellersWindowDays, 1, 3650);
        await ValidateRangeAsync(nameof(model.StatsReadyMinUnits), model.StatsReadyMinUnits, 0, 1_000_000);
        await ValidateRangeAsync(nameof(model.StatsReadyMinProducts), model.StatsReadyMinProducts, 0, 100_000);
        await ValidateRangeAsync(nameof(model.RatingPrior), model.RatingPrior, 0, 1000);
        await ValidateRangeAsync(nameof(model.RatingMinReviews), model.RatingMinReviews, 0, 1000);
        await ValidateRangeAsync(nameof(model.MassChangeRebuildThreshold), model.MassChangeRebuildThreshold, 100, 10_000_000);

        // Second check: any error added above stops the save, so nothing below runs unless every
        // check passed.
        if (!ModelState.IsValid)
            return false;

        // Collects the labels of changed values that need a reindex. The stored unit tokens and
        // prefix are trimmed and lowercased before they are compared with the cleaned values.
        var changedRelevanceKeys = new List<string>();
        if (!string.Equals((_settings.UnitTokens ?? string.Empty).Trim().ToLowerInvariant(), cleanedUnitTokens, StringComparison.Ordinal))
            changedRelevanceKeys.Add(await GetFieldLabelAsync(nameof(model.UnitTokens)));
        if (!string.Equals((_settings.IndexPrefix ?? string.Empty).Trim().ToLowerInvariant(), cleanedPrefix, StringComparison.Ordinal))
            changedRelevanceKeys.Add(await GetFieldLabelAsync(nameof(model.IndexPrefix)));
        if (_settings.SearchMetaKeywords != model.SearchMetaKeywords)
            changedRelevanceKeys.Add(await GetFieldLabelAsync(nameof(model.SearchMetaKeywords)));
        if (_settings.NewestDateSourceId != model.NewestDateSourceId)
            changedRelevanceKeys.Add(await GetFieldLabelAsync(nameof(model.NewestDateSourceId)));

        // settings refers to the same object as _settings, so the comparisons above must run
        // before these assignments overwrite it.
        var settings = _settings;
        settings.AutoRebuild = model.AutoRebuild;
        settings.MassChangeRebuildThreshold = model.MassChangeRebuildThreshold;
        settings.ServerUrls = cleanedServerUrls;
        settings.CloudId = cleanedCloudId;
        settings.AuthTypeId = model.AuthTypeId;
        settings.UserName = cleanedUserName;
        // Asking to clear the password wins over a posted value. An empty post keeps the stored
        // encrypted password, and a new password is stored encrypted.
        if (model.ClearPassword)
            settings.Password = string.Empty;
        else if (!string.IsNullOrEmpty(model.Password))
            settings.Password = _encryptionService.EncryptText(model.Password, string.Empty);

        // The API key follows the same rule, except that blank input counts as empty and the key
        // is trimmed before encryption.
        if (model.ClearApiKey)
            settings.ApiKey = string.Empty;
        else if (!string.IsNullOrWhiteSpace(model.ApiKey))
            settings.ApiKey = _encryptionService.EncryptText(model.ApiKey.Trim(), string.Empty);

        settings.CertificateFingerprint = cleanedFingerprint;
        settings.CaCertificatePem = cleanedCaPem;
        settings.IndexPrefix = cleanedPrefix;
        settings.SearchTimeoutMs = model.SearchTimeoutMs;
        settings.AutocompleteTimeoutMs = model.AutocompleteTimeoutMs;
        settings.BulkTimeoutMs = model.BulkTimeoutMs;
        settings.ScopeId = model.ScopeId;
        settings.MaxPageSize = model.MaxPageSize;
        settings.MaxProviderResults = model.MaxProviderResults;
        settings.AutocompleteShowSku = model.AutocompleteShowSku;
        settings.AutocompleteShowPrice = model.AutocompleteShowPrice;
        settings.DescriptionSearchModeId = model.DescriptionSearchModeId;
        settings.SearchMetaKeywords = model.SearchMetaKeywords;
        settings.NameBoost = model.NameBoost;
        settings.BrandBoost = model.BrandBoost;
        settings.CategoryBoost = model.CategoryBoost;
        settings.TagBoost = model.TagBoost;
        settings.SpecBoost = model.SpecBoost;
        settings.KeywordBoost = model.KeywordBoost;
        settings.VariantBoost = model.VariantBoost;
        settings.ShortDescriptionBoost = model.ShortDescriptionBoost;
        settings.FullDescriptionBoost = model.FullDescriptionBoost;
        settings.PopularityWeight = model.PopularityWeight;
        settings.InStockBoost = model.InStockBoost;
        settings.MaxBusinessBoost = model.MaxBusinessBoost;
        settings.EnableFuzzyStage = model.EnableFuzzyStage;
        settings.EnableRelaxedStage = model.EnableRelaxedStage;
        settings.EnableInfixStage = model.EnableInfixStage;
        settings.EnableDidYouMean = model.EnableDidYouMean;
        settings.UnitTokens = cleanedUnitTokens;
        settings.ExactCodeRedirect = model.ExactCodeRedirect;
        settings.LogZeroResults = model.LogZeroResults;
        settings.SearchSortOptions = cleanedSearchSortOptions;
        settings.CategorySortOptions = cleanedCategorySortOptions;
        settings.ManufacturerSortOptions = cleanedManufacturerSortOptions;
        settings.VendorSortOptions = cleanedVendorSortOptions;
        settings.TagSortOptions = cleanedTagSortOptions;
        settings.SearchDefaultSort = model.SearchDefaultSort;
        settings.CategoryDefaultSort = model.CategoryDefaultSort;
        settings.ManufacturerDefaultSort = model.ManufacturerDefaultSort;
        settings.VendorDefaultSort = model.VendorDefaultSort;
        settings.TagDefaultSort = model.TagDefaultSort;
        settings.OutOfStockLast = model.OutOfStockLast;
        settings.NewestDateSourceId = model.NewestDateSourceId;
        settings.BestSellersHalfLifeDays = model.BestSellersHalfLifeDays;
        settings.BestSellersWindowDays = model.BestSellersWindowDays;
        settings.BestSellersCountPending = model.BestSellersCountPending;
        settings.PerStoreStats = model.PerStoreStats;
        settings.StatsReadyMinUnits = model.StatsReadyMinUnits;
        settings.StatsReadyMinProducts = model.StatsReadyMinProducts;
        settings.RatingPrior = model.RatingPrior;
        settings.RatingMinReviews = model.RatingMinReviews;
        settings.showDebugInfo = model.showDebugInfo;
        // The serial number is trimmed, and null becomes empty.
        settings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? string.Empty : model.SerialNumber.Trim();
        // Saved without a store id, so the platform writes the shared values rather than values
        // for the active store scope.
        await _settingService.SaveSettingAsync(settings);
        // The cached settings dictionary is removed so that later reads see the new values.
        await InvalidateConfigurationCachesAsync();

        // Reset after the save so that the next request to the engine uses the new URLs,
        // credentials and certificate settings.
        _engineClient.ResetConnection();

        if (changedRelevanceKeys.Any())
        {
            // For example, changing only the index prefix and meta keywords gives a warning that
            // lists those two field labels, separated by a comma.
            var reindexMessage = await GetFormattedStringAsync("Plugins.Search.Elastic.ReindexRequired", string.Join(", ", changedRelevanceKeys));
            await DisplayWarningAsync(reindexMessage);
        }

        await LogMessageAsync($"{ElasticDefaults.SystemName}: Settings saved.");
        return true;
    }
}
