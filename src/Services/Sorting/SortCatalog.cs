/*
 * Decides which sort options a product listing offers, which one is the default, which one a
 * request resolves to, and what label each option shows. Sort ids come from a per-page comma list
 * in settings, then the plugin's default settings, then Position alone, and are filtered by what
 * the executor can run. The default comes from per-page settings, but best sellers drops to
 * Position when statistics are not ready; that check is made once per instance. Labels pass from
 * localized resources to enum localization to built-in English text and are cached per instance.
 * Error logging is throttled per kind across all instances.
 */
using System.Collections.Concurrent;
using System.Globalization;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Localization;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Search.Elastic.Services.Sorting;

/// <summary>
/// Default <see cref="ISortCatalog"/> implementation.
/// </summary>
public class SortCatalog : ISortCatalog
{
    /// <summary>
    /// Only these ids pass the Inner executor, and they form the option list for page types without
    /// their own settings.
    /// </summary>
    private static readonly int[] StorefrontSorts = new[]
    {
        (int)ProductSortingEnum.Position,
        (int)ProductSortingEnum.NameAsc,
        (int)ProductSortingEnum.NameDesc,
        (int)ProductSortingEnum.PriceAsc,
        (int)ProductSortingEnum.PriceDesc,
        (int)ProductSortingEnum.CreatedOn
    };

    /// <summary>
    /// Built on first use, when a page's configured list parses to nothing.
    /// </summary>
    private static readonly Lazy<ElasticSearchSettings> FallbackSettings = new(ElasticSearchPlugin.CreateDefaultSettings);

    private const string SortLabelResourcePrefix = "MelveVo.Search.Elastic.Sort.Catalog.";
    private const string SortSearchResourcePrefix = "MelveVo.Search.Elastic.Sort.Search.";
    private const string SortFallbackResourcePrefix = "MelveVo.Search.Elastic.Sort.";
    private static readonly TimeSpan ErrorLogCooldown = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Static, so the one-minute cooldown per kind is shared by every instance.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> ErrorLogTimes = new();

    private readonly ElasticSearchSettings _settings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly ILocalizationService _localizationService;
    private readonly ILogger _logger;
    private readonly IStatsService _statsService;
    private readonly IWorkContext _workContext;
    /// <summary>
    /// Entries are never removed, so a resource edited after its first lookup keeps its old label
    /// for this instance.
    /// </summary>
    private readonly Dictionary<string, string> _labelCacheByLanguageAndSort = new();
    /// <summary>
    /// Null until the first check, then fixed, including false after a failure, so the stats
    /// service is asked at most once per instance.
    /// </summary>
    private bool? _statsReady;

    /// <summary>
    /// Creates a <see cref="SortCatalog"/> with the plugin singletons required for settings, logging,
    /// localization, statistics capability checks, and per-language resource lookup.
    /// </summary>
    public SortCatalog(ElasticSearchSettings elasticSearchSettings,
        ZENDATRALogger zendatraLogger,
        ILocalizationService localizationService,
        ILogger logger,
        IStatsService statsService,
        IWorkContext workContext)
    {
        _settings = elasticSearchSettings;
        _zendatraLogger = zendatraLogger;
        _localizationService = localizationService;
        _logger = logger;
        _statsService = statsService;
        _workContext = workContext;
    }

    private static bool isSearchStyleListing(ListingPageType pageType)
    {
        return pageType is ListingPageType.Search or ListingPageType.Autocomplete;
    }

    private static string sortOptionsFor(ElasticSearchSettings settings, ListingPageType pageType)
    {
        return pageType switch
        {
            ListingPageType.Search or ListingPageType.Autocomplete => settings.SearchSortOptions,
            ListingPageType.Category => settings.CategorySortOptions,
            ListingPageType.Manufacturer => settings.ManufacturerSortOptions,
            ListingPageType.Vendor => settings.VendorSortOptions,
            ListingPageType.Tag => settings.TagSortOptions,
            _ => string.Join(',', StorefrontSorts)
        };
    }

    private int defaultSortFor(ListingPageType pageType)
    {
        return pageType switch
        {
            ListingPageType.Search or ListingPageType.Autocomplete => _settings.SearchDefaultSort,
            ListingPageType.Category => _settings.CategoryDefaultSort,
            ListingPageType.Manufacturer => _settings.ManufacturerDefaultSort,
            ListingPageType.Vendor => _settings.VendorDefaultSort,
            ListingPageType.Tag => _settings.TagDefaultSort,
            _ => (int)ProductSortingEnum.Position
        };
    }

    /// <summary>
    /// Never returns an empty list. For example, a manufacturer page configured with only BrandAsc
    /// and BrandDesc loses both to the filter and ends as [Position]. The fallback settings are
    /// used only when the page's own list parses empty, before brand sorts are removed.
    /// </summary>
    private IList<int> configuredSortIdsFor(ListingPageType pageType)
    {
        var configured = ZendatraSortIds.ParseList(sortOptionsFor(_settings, pageType));

        if (!configured.Any())
            configured = ZendatraSortIds.ParseList(sortOptionsFor(FallbackSettings.Value, pageType));

        if (pageType == ListingPageType.Manufacturer)
            configured = configured.Where(id => id != ZendatraSortIds.BrandAsc && id != ZendatraSortIds.BrandDesc).ToList();

        if (!configured.Any())
            configured.Add((int)ProductSortingEnum.Position);

        return configured;
    }

    /// <summary>
    /// Inner runs only the storefront sorts; any other executor accepts every id that
    /// ZendatraSortIds knows.
    /// </summary>
    private static bool supportsExecutor(int sortId, ListingExecutor executor)
    {
        return executor == ListingExecutor.Inner
            ? StorefrontSorts.Contains(sortId)
            : ZendatraSortIds.IsKnown(sortId);
    }

    private async Task<bool> isStatsReadyAsync()
    {
        if (_statsReady.HasValue)
            return _statsReady.Value;

        try
        {
            _statsReady = await _statsService.IsStatsReadyAsync();
        }
        catch (Exception ex)
        {
            _statsReady = false;
            await logErrorAsync(
                "megaManufacturerAvailability",
                "Failed to determine Mega Search manufacturer availability.",
                ex);
        }

        return _statsReady.Value;
    }

    /// <summary>
    /// The configured default may be a sort this executor cannot run, in which case Position is
    /// used.
    /// </summary>
    private async Task<int> getDefaultSortIdForExecutorAsync(ListingPageType pageType, ListingExecutor executor)
    {
        var defaultSortId = await GetDefaultSortIdAsync(pageType);
        return supportsExecutor(defaultSortId, executor) ? defaultSortId : (int)ProductSortingEnum.Position;
    }

    private async Task<string> getResourceAsync(string resourceKey, int languageId)
    {
        return await _localizationService.GetResourceAsync(
            resourceKey,
            languageId,
            logIfNotFound: false,
            defaultValue: string.Empty,
            returnEmptyIfNotFound: true);
    }

    private static string getFallbackLabel(int sortId, ListingPageType pageType)
    {
        return sortId switch
        {
            (int)ProductSortingEnum.Position => isSearchStyleListing(pageType) ? "Relevance" : "Position",
            (int)ProductSortingEnum.CreatedOn => "Date added",
            ZendatraSortIds.BestSellers => "Best sellers",
            ZendatraSortIds.TopRated => "Top rated",
            ZendatraSortIds.MostRated => "Most rated",
            ZendatraSortIds.BrandAsc => "Brand: A to Z",
            ZendatraSortIds.BrandDesc => "Brand: Z to A",
            _ => sortId.ToString(CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Position gets a search-style or catalog key, CreatedOn and custom ids share the general
    /// prefix, and other ids get no key, so no resource lookup is made.
    /// </summary>
    private static string? getCustomSortResourceKey(int sortId, ListingPageType pageType)
    {
        if (sortId == (int)ProductSortingEnum.Position)
            return (isSearchStyleListing(pageType) ? SortSearchResourcePrefix : SortLabelResourcePrefix)
                + sortId.ToString(CultureInfo.InvariantCulture);

        if (sortId == (int)ProductSortingEnum.CreatedOn || ZendatraSortIds.IsCustom(sortId))
            return SortFallbackResourcePrefix + sortId.ToString(CultureInfo.InvariantCulture);

        return null;
    }

    /// <summary>
    /// True only for Position and CreatedOn when the stored resource, trimmed, equals the built-in
    /// English text exactly and the culture is not Turkish. An untranslated value is then replaced
    /// by the enum's own resource. For example, "Relevance" on a search page in a French language
    /// triggers the enum lookup.
    /// </summary>
    private static bool shouldUseBuiltInLabelFallback(
        int sortId,
        ListingPageType pageType,
        Nop.Core.Domain.Localization.Language language,
        string? localeValue)
    {
        if (sortId is not (int)ProductSortingEnum.Position
            and not (int)ProductSortingEnum.CreatedOn)
        {
            return false;
        }

        if (language.LanguageCulture?.StartsWith("tr-", StringComparison.OrdinalIgnoreCase) == true)
            return false;

        return string.Equals(localeValue?.Trim(), getFallbackLabel(sortId, pageType), StringComparison.Ordinal);
    }

    private async Task<string> lookupEnumLabelAsync(int sortId, int languageId)
    {
        // The key uses the enum's full type name and the member name; an id with no defined member
        // gives its number as the name.
        var resourceKey = $"{NopLocalizationDefaults.EnumLocaleStringResourcesPrefix}{typeof(ProductSortingEnum)}.{(ProductSortingEnum)sortId}";
        return await getResourceAsync(resourceKey, languageId);
    }

    private async Task logErrorAsync(string kind, string message, Exception exception)
    {
        try
        {
            // The debug message is written on every failure, ahead of the cooldown check.
            if (_settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"SortCatalog: {message} ({exception})");

            var now = DateTime.UtcNow;
            // A second error of the same kind within one minute is not written to the system log.
            if (ErrorLogTimes.TryGetValue(kind, out var lastLogged) && now - lastLogged < ErrorLogCooldown)
                return;

            ErrorLogTimes[kind] = now;
            await _logger.ErrorAsync(PluginLog.SystemName + ": " + message, exception);
        }
        catch
        {
            // Never let logging failures break the storefront sorting UI.
        }
    }

    /// <inheritdoc />
    public async Task<IList<int>> GetAvailableSortIdsAsync(ListingPageType pageType, ListingExecutor executor)
    {
        // The executor's default is inserted at the front when it is missing. For example, ids
        // [NameAsc, PriceAsc] with default Position give [Position, NameAsc, PriceAsc].
        var ids = configuredSortIdsFor(pageType).Where(id => supportsExecutor(id, executor)).ToList();
        var storeDefault = await getDefaultSortIdForExecutorAsync(pageType, executor);

        if (!ids.Contains(storeDefault))
            ids.Insert(0, storeDefault);

        return ids;
    }

    /// <inheritdoc />
    public async Task<int> GetDefaultSortIdAsync(ListingPageType pageType)
    {
        var available = configuredSortIdsFor(pageType);
        var defaultSortId = defaultSortFor(pageType);

        // The list is never empty, so this picks its first configured entry.
        if (!available.Contains(defaultSortId))
            defaultSortId = available.FirstOrDefault();

        // This also applies when best sellers came from the first-entry fallback above.
        if (defaultSortId == ZendatraSortIds.BestSellers && !await isStatsReadyAsync())
            defaultSortId = (int)ProductSortingEnum.Position;

        return defaultSortId;
    }

    /// <inheritdoc />
    public async Task<int> ResolveSortIdAsync(
        ListingPageType pageType,
        int? requestedSortId,
        ListingExecutor executor)
    {
        var available = await GetAvailableSortIdsAsync(pageType, executor);

        // A null or unlisted request falls back to the executor's default, which
        // GetAvailableSortIdsAsync always includes.
        if (requestedSortId.HasValue && available.Contains(requestedSortId.Value))
            return requestedSortId.Value;

        return await getDefaultSortIdForExecutorAsync(pageType, executor);
    }

    /// <inheritdoc />
    public async Task<string> GetLabelAsync(int sortId, ListingPageType pageType)
    {
        var language = await _workContext.GetWorkingLanguageAsync();
        var languageId = language.Id;
        var resourceKey = getCustomSortResourceKey(sortId, pageType);
        // The language id prefix keeps one label per language; ids without a resource key are
        // cached under the number itself.
        var cacheKey = $"{languageId}:{resourceKey ?? sortId.ToString(CultureInfo.InvariantCulture)}";

        if (_labelCacheByLanguageAndSort.TryGetValue(cacheKey, out var cachedLabel))
            return cachedLabel;

        // Ids without a resource key start empty and go straight to enum localization.
        var label = resourceKey is null
            ? string.Empty
            : await getResourceAsync(resourceKey, languageId);

        if (shouldUseBuiltInLabelFallback(sortId, pageType, language, label))
        {
            var translatedEnum = await lookupEnumLabelAsync(sortId, languageId);
            if (!string.IsNullOrEmpty(translatedEnum))
                label = translatedEnum;
        }

        if (string.IsNullOrEmpty(label))
        {
            // For ids outside the enum this can yield just the number, which the digit check below
            // replaces.
            label = await _localizationService.GetLocalizedEnumAsync((ProductSortingEnum)sortId, languageId)
                ?? string.Empty;
        }

        // For example, best sellers with no translated resource in the working language ends as
        // "Best sellers".
        if (string.IsNullOrEmpty(label) || label.All(char.IsDigit))
            label = getFallbackLabel(sortId, pageType);

        // Fallback labels are cached too, so a translation added later is not seen by this
        // instance.
        _labelCacheByLanguageAndSort[cacheKey] = label;
        return label;
    }
}
