/*
 * Runs admin diagnostic searches and text-analysis calls against the search engine and turns the
 * engine's replies into result objects for display. RunAsync normalizes the console request
 * (roles, page type, entity, paging and sort) into an engine request. It asks the search engine
 * service for the request JSON and the search, then labels each returned product id from the
 * catalog. AnalyzeAsync posts an _analyze body to the index alias and collects the returned
 * tokens. It picks an explicit analyzer for recognized field names, or otherwise lets the engine
 * use the field's own mapping. Both methods report failures through the result's Error text; debug
 * logging is gated by a setting.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using MelveVo.Plugin.Search.Elastic.Services.Query;
using MelveVo.Plugin.Search.Elastic.Services.Sorting;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
namespace MelveVo.Plugin.Search.Elastic.Services.Diagnostics;
public class SearchConsoleService
{
    /// <summary>
    /// Keys passed to the localization service to produce user-facing error text.
    /// </summary>
    private const string ResEmptyRequest = "Admin.MelveVo.Search.Elastic.Diagnostics.EmptyRequest";
    private const string ResNotConfigured = "Admin.MelveVo.Search.Elastic.Diagnostics.NotConfigured";
    private const string ResUnknownError = "Admin.MelveVo.Search.Elastic.Diagnostics.UnknownError";
    private const string ResInvalidResponse = "Admin.MelveVo.Search.Elastic.Diagnostics.InvalidResponse";
    private const string ResEmptyText = "Admin.MelveVo.Search.Elastic.Diagnostics.Analyze.EmptyText";
    /// <summary>
    /// Page size rule: zero or negative becomes DefaultPageSize (20), and 250 is capped to 100,
    /// while 50 stays 50.
    /// </summary>
    private const int MaxPageSize = 100;
    private const int DefaultPageSize = 20;
    /// <summary>
    /// Field bases whose per-language variants get the language search analyzer in ResolveAnalyzer.
    /// A trailing '*' means prefix match, so "spec_*" accepts a base such as "spec_color"; other
    /// entries must match exactly.
    /// </summary>
    private static readonly string[] PrefixLanguageFieldBases =
    [
        IndexFields.Categories,
        IndexFields.Brand,
        "spec_*",
        "cv_*",
        "as_*",
        "option_*",
        "option_display_*",
        "sgroup_*",
        "sgroup_display_*",
    ];
    private readonly CatalogSettings _catalogSettings;
    private readonly ElasticSearchSettings _settings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly ICategoryService _categoryService;
    private readonly ICustomerService _customerService;
    private readonly IEngineClient _engineClient;
    private readonly IIndexManager _indexManager;
    private readonly ILocalizationService _localizationService;
    private readonly ILogger _logger;
    private readonly IProductService _productService;
    private readonly ISearchEngineService _searchEngineService;

    public SearchConsoleService(CatalogSettings catalogSettings, ElasticSearchSettings settings, ZENDATRALogger zendatraLogger, ICategoryService categoryService, ICustomerService customerService, IEngineClient engineClient, IIndexManager indexManager, ILocalizationService localizationService, ILogger logger, IProductService productService, ISearchEngineService searchEngineService)
    {
        _catalogSettings = catalogSettings;
        _settings = settings;
        _zendatraLogger = zendatraLogger;
        _categoryService = categoryService;
        _customerService = customerService;
        _engineClient = engineClient;
        _indexManager = indexManager;
        _localizationService = localizationService;
        _logger = logger;
        _productService = productService;
        _searchEngineService = searchEngineService;
    }


    /// <summary>
    /// Writes only when showDebugInfo is on; callers still build the interpolated message either
    /// way.
    /// </summary>
    private async Task LogDebugMessageAsync(string message)
    {
        if (!_settings.showDebugInfo)
            return;

        await _zendatraLogger.LogMessageAsync(message);
    }


    /// <summary>
    /// Swallows failures of the logger itself, so a logging error inside the outer catch blocks
    /// cannot turn a returned error result into a thrown exception.
    /// </summary>
    private async Task LogExceptionAsync(string message, Exception exception)
    {
        try
        {
            await _logger.ErrorAsync($"{PluginLog.SystemName}: {message}. Reason: {exception.Message}", exception);
        }
        catch
        {
        }
    }


    /// <summary>
    /// Exceptions raised in the body are caught and returned as Error with Success false. Success
    /// is set to true only after a successful engine search.
    /// </summary>
    public async Task<ConsoleResult> RunAsync(ConsoleRequest request)
    {
        var result = new ConsoleResult();
        try
        {
            if (request == null)
            {
                result.Error = await _localizationService.GetResourceAsync(ResEmptyRequest);
                return result;
            }

            var roleIds = await GetEffectiveRoleIdsAsync(request.CustomerRoleIds);
            var engineRequest = await BuildEngineRequestAsync(request, roleIds);
            // The strict-stage JSON is built before the configuration check, so the console can
            // show the query even when no engine is configured. A failure here is only
            // debug-logged and does not stop the search.
            try
            {
                result.RequestJson = _searchEngineService.BuildRequestJson(engineRequest, SearchStage.Strict);
            }
            catch (Exception exception)
            {
                await LogDebugMessageAsync($"BuildRequestJson failed: {exception.Message}");
            }

            if (!_engineClient.IsConfigured)
            {
                result.Error = await _localizationService.GetResourceAsync(ResNotConfigured);
                return result;
            }

            var searchResult = await _searchEngineService.SearchAsync(engineRequest);
            if (searchResult == null || !searchResult.Success)
            {
                // A null search result reports 0 ms.
                result.TookMs = searchResult?.TookMs ?? 0;
                result.Error = string.IsNullOrWhiteSpace(searchResult?.Error)
                    ? await _localizationService.GetResourceAsync(ResUnknownError)
                    : searchResult.Error;
                return result;
            }

            // When the engine answered at a fallback stage, the JSON is rebuilt for that stage so
            // the shown query matches the one that produced the hits. A default stage is treated
            // as no stage reported and keeps the strict JSON.
            if (searchResult.Stage != SearchStage.Strict && searchResult.Stage != default)
                try
                {
                    result.RequestJson = _searchEngineService.BuildRequestJson(engineRequest, searchResult.Stage);
                }
                catch (Exception exception)
                {
                    await LogDebugMessageAsync($"BuildRequestJson failed: {exception.Message}");
                }

            result.Success = true;
            result.TookMs = searchResult.TookMs;
            result.TotalCount = searchResult.TotalCount;
            result.Stage = searchResult.Stage;
            result.Suggestion = searchResult.Suggestion;
            // Hits follow the engine's result order.
            result.Hits = await BuildHitsAsync(searchResult.ProductIds, engineRequest.LanguageId);
            await LogDebugMessageAsync(
                $"RunAsync: {engineRequest.PageType} {engineRequest.EntityId}, keywords='{engineRequest.Keywords}', sortId={engineRequest.SortId}, store={engineRequest.StoreId}, lang={engineRequest.LanguageId}, roles=[{string.Join(",", engineRequest.CustomerRoleIds)}] -> total={result.TotalCount}, stage={result.Stage}, tookMs={result.TookMs}");
        }
        catch (Exception exception)
        {
            result.Success = false;
            result.Error = exception.Message;
            await LogExceptionAsync("Search console error", exception);
        }

        return result;
    }


    /// <summary>
    /// Keeps positive, distinct ids, so [0, 3, 3, -1] becomes [3]. If nothing remains, the active
    /// guest role is used. A missing or inactive guest role yields an empty list, which
    /// BuildEngineRequestAsync turns into IgnoreAcl.
    /// </summary>
    private async Task<IList<int>> GetEffectiveRoleIdsAsync(IList<int> requestedRoleIds)
    {
        var roleIds = (requestedRoleIds ?? [])
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        if (roleIds.Any())
            return roleIds;
        var guestRole = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.GuestsRoleName);
        if (guestRole != null && guestRole.Active)
            roleIds.Add(guestRole.Id);
        return roleIds;
    }


    private async Task<EngineSearchRequest> BuildEngineRequestAsync(ConsoleRequest request, IList<int> roleIds)
    {
        // An unset page type means Search. Search and Autocomplete ignore the entity id; other
        // types clamp negative ids to 0.
        var pageType = request.PageType == default ? ListingPageType.Search : request.PageType;
        var entityId = pageType is ListingPageType.Search or ListingPageType.Autocomplete
            ? 0
            : Math.Max(0, request.EntityId);
        // A whitespace-only query trims to empty and is sent as null keywords.
        var keywords = request.Query?.Trim();
        // The console always requests the first page with individually visible products and no
        // facets. An unknown sort id falls back to Position.
        var result = new EngineSearchRequest
        {
            RequestKind = EngineRequestKind.Admin,
            PageType = pageType,
            EntityId = entityId,
            Keywords = string.IsNullOrEmpty(keywords) ? null : keywords,
            StoreId = Math.Max(0, request.StoreId),
            LanguageId = Math.Max(0, request.LanguageId),
            CustomerRoleIds = roleIds.ToList(),
            IgnoreAcl = _catalogSettings.IgnoreAcl || !roleIds.Any(),
            IgnoreStoreLimitations = _catalogSettings.IgnoreStoreLimitations,
            VisibleIndividuallyOnly = true,
            SortId = ZendatraSortIds.IsKnown(request.SortId) ? request.SortId : ZendatraSortIds.Position,
            PageIndex = 0,
            PageSize = request.PageSize <= 0 ? DefaultPageSize : Math.Min(request.PageSize, MaxPageSize),
            Autocomplete = pageType == ListingPageType.Autocomplete,
            IncludeFacets = false,
            OutOfStockLast = _settings.OutOfStockLast,
            UseStoreStats = _settings.PerStoreStats
        };
        // With entity id 0, no category, manufacturer, vendor or tag filter is added.
        if (entityId > 0)
        {
            // Featured products are excluded from category and manufacturer listings only when
            // featured products are neither ignored nor allowed in normal lists.
            var excludeFeaturedOnListing =
                !_catalogSettings.IgnoreFeaturedProducts && !_catalogSettings.IncludeFeaturedProductsInNormalLists;
            switch (pageType)
            {
                case ListingPageType.Category:
                    result.CategoryIds.Add(entityId);
                    if (_catalogSettings.ShowProductsFromSubcategories)
                    {
                        // Child ids are appended without duplicates: entity 5 with children [7, 8,
                        // 7] gives [5, 7, 8].
                        var childIds = await _categoryService.GetChildCategoryIdsAsync(entityId, result.StoreId);
                        foreach (var childId in childIds)
                            if (!result.CategoryIds.Contains(childId))
                                result.CategoryIds.Add(childId);
                    }

                    result.ExcludeFeaturedProducts = excludeFeaturedOnListing;
                    break;
                case ListingPageType.Manufacturer:
                    result.ManufacturerIds.Add(entityId);
                    result.ExcludeFeaturedProducts = excludeFeaturedOnListing;
                    break;
                // Vendor and tag pages leave ExcludeFeaturedProducts at its default.
                case ListingPageType.Vendor:
                    result.VendorId = entityId;
                    break;
                case ListingPageType.Tag:
                    result.ProductTagId = entityId;
                    break;
            }
        }

        return result;
    }


    /// <summary>
    /// A non-blank field takes precedence over the analyzer argument. If the field maps to a known
    /// analyzer, that analyzer is sent; otherwise "field" is sent so the engine applies that
    /// field's mapping. With neither, only the text is sent and the engine picks its default.
    /// </summary>
    public async Task<AnalyzeResult> AnalyzeAsync(string text, string field, string analyzer)
    {
        var result = new AnalyzeResult();
        try
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                result.Error = await _localizationService.GetResourceAsync(ResEmptyText);
                return result;
            }

            if (!_engineClient.IsConfigured)
            {
                result.Error = await _localizationService.GetResourceAsync(ResNotConfigured);
                return result;
            }

            var body = new JsonObject();
            string resolvedAnalyzer = null;
            if (!string.IsNullOrWhiteSpace(field))
            {
                resolvedAnalyzer = ResolveAnalyzer(field.Trim());
                if (resolvedAnalyzer != null)
                    body["analyzer"] = resolvedAnalyzer;
                else
                    body["field"] = field.Trim();
            }
            else if (!string.IsNullOrWhiteSpace(analyzer))
            {
                resolvedAnalyzer = analyzer.Trim();
                body["analyzer"] = resolvedAnalyzer;
            }

            body["text"] = text;
            // The alias is escaped because it becomes a URL path segment.
            var path = $"{Uri.EscapeDataString(_indexManager.GetAliasName())}/_analyze";
            var response = await _engineClient.SendAsync(EngineRequest.Post(path, body.ToJsonString(),
                EngineRequestKind.Admin, "application/json"));
            if (response == null || !response.IsSuccess)
            {
                // ExtractEngineError returns null only for a null response, so the localized
                // unknown-error text appears only in that case.
                result.Error = ExtractEngineError(response) ?? await _localizationService.GetResourceAsync(ResUnknownError);
                return result;
            }

            if (string.IsNullOrWhiteSpace(response.Body))
            {
                result.Error = await _localizationService.GetResourceAsync(ResInvalidResponse);
                return result;
            }

            try
            {
                using var document = JsonDocument.Parse(response.Body);
                // A reply without a "tokens" array still counts as success with no tokens. Array
                // entries lacking a string "token" are skipped.
                if (document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty("tokens", out var tokens) &&
                    tokens.ValueKind == JsonValueKind.Array)
                    foreach (var token in tokens.EnumerateArray())
                        if (token.ValueKind == JsonValueKind.Object &&
                            token.TryGetProperty("token", out var tokenText) &&
                            tokenText.ValueKind == JsonValueKind.String)
                            result.Tokens.Add(tokenText.GetString());
            }
            catch (JsonException)
            {
                result.Error = await _localizationService.GetResourceAsync(ResInvalidResponse);
                return result;
            }

            // Analyzer stays null when the field's own mapping was used.
            result.Analyzer = resolvedAnalyzer;
            result.Success = true;
            // The log shows "field:<name>" when no analyzer was resolved.
            await LogDebugMessageAsync(
                $"AnalyzeAsync: field='{field}' analyzer='{analyzer}' resolved='{resolvedAnalyzer ?? "field:" + field?.Trim()}' text='{text}' -> [{string.Join(", ", result.Tokens)}] (tookMs={response.ElapsedMs})");
        }
        catch (Exception exception)
        {
            result.Success = false;
            result.Error = exception.Message;
            await LogExceptionAsync("Analyze error", exception);
        }

        return result;
    }


    /// <summary>
    /// Products are fetched once per distinct id and indexed by id, keeping the first copy.
    /// Positions are 1-based and follow productIds, duplicates included. An id missing from the
    /// catalog still yields a hit carrying only Position and ProductId.
    /// </summary>
    private async Task<IList<ConsoleHit>> BuildHitsAsync(IList<int> productIds, int languageId)
    {
        var hits = new List<ConsoleHit>();
        if (productIds == null || !productIds.Any())
            return hits;
        var products = await _productService.GetProductsByIdsAsync(productIds.Distinct().ToArray());
        var productsById = new Dictionary<int, Product>();
        foreach (var product in products)
            productsById.TryAdd(product.Id, product);
        for (var i = 0; i < productIds.Count; i++)
        {
            var hit = new ConsoleHit
            {
                Position = i + 1,
                ProductId = productIds[i]
            };
            if (productsById.TryGetValue(productIds[i], out var product))
            {
                // Language id 0 uses the product's stored name without localization.
                hit.Name = languageId > 0
                    ? await _localizationService.GetLocalizedAsync(product, x => x.Name, languageId)
                    : product.Name;
                hit.Sku = product.Sku;
                hit.Published = product.Published;
            }

            hits.Add(hit);
        }

        return hits;
    }


    /// <summary>
    /// Builds the error text in order of preference: the response's own Error, then a string
    /// "error" in the JSON body, then error.reason. Otherwise it returns the status code, for
    /// example "HTTP 404". Unparseable bodies fall through to the status code.
    /// </summary>
    private static string ExtractEngineError(EngineResponse response)
    {
        if (response == null)
            return null;
        if (!string.IsNullOrWhiteSpace(response.Error))
            return response.Error;
        if (!string.IsNullOrWhiteSpace(response.Body))
            try
            {
                using var document = JsonDocument.Parse(response.Body);
                if (document.RootElement.ValueKind == JsonValueKind.Object &&
                    document.RootElement.TryGetProperty("error", out var errorElement))
                {
                    if (errorElement.ValueKind == JsonValueKind.String)
                        return errorElement.GetString();
                    if (errorElement.ValueKind == JsonValueKind.Object &&
                        errorElement.TryGetProperty("reason", out var reason) &&
                        reason.ValueKind == JsonValueKind.String)
                        return reason.GetString();
                }
            }
            catch (JsonException)
            {
            }

        return $"HTTP {response.StatusCode.ToString(CultureInfo.InvariantCulture)}";
    }


    /// <summary>
    /// Returns null when the engine should analyze with the field's mapping. Checks run in order: a
    /// name ending in AllParts gets the parts analyzer for language 0, and the exact Name field
    /// gets the search analyzer for language 0. For the rest, the part after the last language
    /// separator must be the language id.
    /// </summary>
    private static string ResolveAnalyzer(string field)
    {
        if (field.EndsWith(IndexFields.AllParts, StringComparison.Ordinal))
            return IndexFields.PartsAnalyzer(0);
        if (string.Equals(field, IndexFields.Name, StringComparison.Ordinal))
            return IndexFields.SearchAnalyzer(0);
        var separator = field.LastIndexOf(IndexFields.LanguageSeparator, StringComparison.Ordinal);
        // A separator at position 0 or absent, or any '.' in the name, means no per-language
        // analyzer applies.
        if (separator <= 0 || field.IndexOf('.') >= 0)
            return null;
        var suffix = field[(separator + IndexFields.LanguageSeparator.Length)..];
        // NumberStyles.None accepts digits only, so "+3" or " 3" is rejected and yields null.
        if (!int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out var languageId))
            return null;
        var baseName = field[..separator];
        // For example, AllParts followed by the separator and 2 gives the parts search analyzer
        // for language 2.
        if (string.Equals(baseName, IndexFields.AllParts, StringComparison.Ordinal))
            return IndexFields.PartsSearchAnalyzer(languageId);
        // For example, "spec_color" followed by the separator and 3 passes the "spec_*" prefix and
        // gets the search analyzer for language 3. A base outside the list returns null.
        if (!PrefixLanguageFieldBases.Any(fieldBase => fieldBase.EndsWith('*') ? baseName.StartsWith(fieldBase.TrimEnd('*'), StringComparison.Ordinal) : fieldBase == baseName))
            return null;
        return IndexFields.SearchAnalyzer(languageId);
    }
}
