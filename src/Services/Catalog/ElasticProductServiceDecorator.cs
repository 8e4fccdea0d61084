using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Security;
using Nop.Services.Stores;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using MelveVo.Plugin.Search.Elastic.Services.Listing;
using MelveVo.Plugin.Search.Elastic.Services.Query;
using MelveVo.Plugin.Search.Elastic.Services.Sorting;
using MelveVo.Plugin.Search.Elastic.Services.Sync;

using ILogger = Nop.Services.Logging.ILogger;

namespace MelveVo.Plugin.Search.Elastic.Services.Catalog;

/// <summary>
/// Overlays the stock <see cref="IProductService.SearchProductsAsync"/> with an
/// engine search for listing pages. A call the engine cannot answer, or whose engine
/// search fails, falls through to the inner service.
/// </summary>
public class ElasticProductServiceDecorator : ProductServiceDecoratorBase
{
    /// <summary>
    /// Largest page size served by the engine when no maximum is configured.
    /// </summary>
    private const int PageSizeCeiling = 1000;

    /// <summary>
    /// Number of ids read per query when products are loaded straight from the table.
    /// </summary>
    private const int ProductFetchChunkSize = 1000;

    /// <summary>
    /// Page size requested from the engine for price probes.
    /// </summary>
    private const int PriceProbePageSize = 5;

    /// <summary>
    /// Minimum interval between two logged warnings of the same kind.
    /// </summary>
    private static readonly TimeSpan WarningLogInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Last time a warning of each kind was logged.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> WarningLogTimes = new();
    private readonly AppSettings _appSettings;
    private readonly CatalogSettings _catalogSettings;
    private readonly ElasticSearchSettings _elasticSearchSettings;
    private readonly ZENDATRALogger _zendatraLogger;

    private readonly IAclService _aclService;
    private readonly ILogger _logger;
    private readonly IRepository<Product> _productRepository;
    private readonly IStoreMappingService _storeMappingService;
    private readonly IStoreService _storeService;
    private readonly IWorkContext _workContext;
    private readonly Lazy<IEngineClient> _engineClient;
    private readonly Lazy<IIndexManager> _indexManager;
    private readonly Lazy<IQueueWriter> _queueWriter;
    private readonly Lazy<ISearchEngineService> _searchEngineService;
    private readonly Lazy<ISqlSortExecutor> _sqlSortExecutor;
    /// <summary>
    /// Plugin whose license status decides whether the engine path may be used.
    /// </summary>
    private readonly Lazy<TestDataPlugin> _testDataPlugin;
    private readonly ListingContext _listingContext;
    private int? _storeCount;

    /// <summary>
    /// Constructs one new <c>ElasticProductServiceDecorator</c> instance.
    /// </summary>
    /// <param name="inner">The inner service the call is delegated to.</param>
    /// <param name="appSettings">The appSettings.</param>
    /// <param name="catalogSettings">The catalogSettings.</param>
    /// <param name="elasticSearchSettings">The elasticSearchSettings.</param>
    /// <param name="zendatraLogger">The zendatraLogger.</param>
    /// <param name="aclService">The aclService.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="productRepository">The productRepository.</param>
    /// <param name="storeMappingService">The storeMappingService.</param>
    /// <param name="storeService">The storeService.</param>
    /// <param name="workContext">The workContext.</param>
    /// <param name="engineClient">The engineClient.</param>
    /// <param name="indexManager">The indexManager.</param>
    /// <param name="queueWriter">The queueWriter.</param>
    /// <param name="searchEngineService">The searchEngineService.</param>
    /// <param name="sqlSortExecutor">The sqlSortExecutor.</param>
    /// <param name="testDataPlugin">The testDataPlugin.</param>
    /// <param name="listingContext">The listingContext.</param>
    public ElasticProductServiceDecorator(
        IProductService inner,
        AppSettings appSettings,
        CatalogSettings catalogSettings,
        ElasticSearchSettings elasticSearchSettings,
        ZENDATRALogger zendatraLogger,
        IAclService aclService,
        ILogger logger,
        IRepository<Product> productRepository,
        IStoreMappingService storeMappingService,
        IStoreService storeService,
        IWorkContext workContext,
        Lazy<IEngineClient> engineClient,
        Lazy<IIndexManager> indexManager,
        Lazy<IQueueWriter> queueWriter,
        Lazy<ISearchEngineService> searchEngineService,
        Lazy<ISqlSortExecutor> sqlSortExecutor,
        Lazy<TestDataPlugin> testDataPlugin,
        ListingContext listingContext)
        : base(inner)
    {
        _appSettings = appSettings;
        _catalogSettings = catalogSettings;
        _elasticSearchSettings = elasticSearchSettings;
        _zendatraLogger = zendatraLogger;
        _aclService = aclService;
        _logger = logger;
        _productRepository = productRepository;
        _storeMappingService = storeMappingService;
        _storeService = storeService;
        _workContext = workContext;
        _engineClient = engineClient;
        _indexManager = indexManager;
        _queueWriter = queueWriter;
        _searchEngineService = searchEngineService;
        _sqlSortExecutor = sqlSortExecutor;
        _testDataPlugin = testDataPlugin;
        _listingContext = listingContext;
    }

    /// <summary>
    /// Writes a debug message when debug info is enabled.
    /// </summary>
    /// <param name="message">The message.</param>
    private async Task LogDebugAsync(string message)
    {
        if (_elasticSearchSettings.showDebugInfo)
            await _zendatraLogger.LogMessageAsync($"[ElasticDecorator] {message}");
    }

    /// <summary>
    /// Writes a debug message and, at most once per interval and kind, a warning or error to the log.
    /// </summary>
    /// <param name="kind">The kind.</param>
    /// <param name="message">The message.</param>
    /// <param name="exception">The exception.</param>
    private async Task WarnAsync(string kind, string message, Exception exception = null)
    {
        try
        {
            await LogDebugAsync(exception != null ? $"{message} {exception}" : message);

            var now = DateTime.UtcNow;
            if (WarningLogTimes.TryGetValue(kind, out var last) &&
                now - last < WarningLogInterval)
                return;

            WarningLogTimes[kind] = now;
            if (exception == null)
                await _logger.WarningAsync($"{PluginLog.SystemName}: {message}");
            else
                await _logger.ErrorAsync($"{PluginLog.SystemName}: {message}", exception);
        }
        catch
        {
            // Swallow to keep warn-and-fallthrough semantics.
        }
    }

    /// <summary>
    /// Runs the call against the inner service with the given sort order.
    /// </summary>
    /// <param name="call">The call.</param>
    /// <param name="orderBy">The orderBy.</param>
    private Task<IPagedList<Product>> SearchInnerAsync(SearchCall call,
        ProductSortingEnum orderBy)
    {
        return _inner.SearchProductsAsync(
            call.PageIndex,
            call.PageSize,
            call.CategoryIds,
            call.ManufacturerIds,
            call.StoreId,
            call.VendorId,
            call.WarehouseId,
            call.ProductType,
            call.VisibleIndividuallyOnly,
            call.ExcludeFeaturedProducts,
            call.PriceMin,
            call.PriceMax,
            call.ProductTagId,
            call.Keywords,
            call.SearchDescriptions,
            call.SearchManufacturerPartNumber,
            call.SearchSku,
            call.SearchProductTags,
            call.LanguageId,
            call.FilteredSpecOptions,
            orderBy,
            call.ShowHidden,
            call.OverridePublished);
    }

    /// <summary>
    /// Whether facet aggregations are requested from the engine.
    /// </summary>
    /// <returns>The result.</returns>
    private static bool FacetsEnabled()
    {
        return false;
    }

    /// <summary>
    /// Determines whether the call matches the listing the current request renders:
    /// the search text on search and autocomplete pages, the entity id on the other pages.
    /// </summary>
    /// <param name="call">The call.</param>
    private bool IsFullMatch(SearchCall call)
    {
        var callKeyword = call.NormalizedKeywords;

        var pageType = _listingContext.PageType;
        var entityId = _listingContext.EntityId;

        switch (pageType)
        {
            case ListingPageType.Search:
            case ListingPageType.Autocomplete:
                if (callKeyword.Length <= 0)
                    return false;
                if (!string.Equals(callKeyword, _listingContext.Query ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    return false;
                return true;

            case ListingPageType.Category:
                if (callKeyword.Length > 0 || entityId <= 0)
                    return false;

                if (call.CategoryIds is null || !call.CategoryIds.Contains(entityId))
                    return false;
                break;

            case ListingPageType.Manufacturer:
                if (callKeyword.Length > 0 || entityId <= 0)
                    return false;

                if (call.ManufacturerIds is null || !call.ManufacturerIds.Contains(entityId))
                    return false;
                break;

            case ListingPageType.Vendor:
                if (callKeyword.Length > 0 || entityId <= 0)
                    return false;

                if (call.VendorId != entityId)
                    return false;
                break;

            case ListingPageType.Tag:
                if (callKeyword.Length > 0 || entityId <= 0)
                    return false;

                if (call.ProductTagId != entityId)
                    return false;
                break;

            default:
                return false;
        }

        return true;
    }

    /// <summary>
    /// Returns <c>true</c> for the price-ascending and price-descending probes (first page,
    /// page size 1) the listing issues for its price range; each probe is served once.
    /// </summary>
    /// <param name="call">The call.</param>
    private bool TryServePriceProbe(SearchCall call)
    {
        if (!_listingContext.ExpectsPriceProbes ||
            _listingContext.Executor != ListingExecutor.None)
            return false;

        if (call.PageIndex != 0 ||
            call.PageSize != 1)
            return false;

        if (call.OrderBy == ProductSortingEnum.PriceAsc && !_listingContext.PriceAscProbeServed)
        {
            _listingContext.PriceAscProbeServed = true;
            return true;
        }

        if (call.OrderBy == ProductSortingEnum.PriceDesc && !_listingContext.PriceDescProbeServed)
        {
            _listingContext.PriceDescProbeServed = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns <c>true</c> when the request renders a listing and the call fully matches it.
    /// </summary>
    /// <param name="call">The call.</param>
    private bool IsListingCandidate(SearchCall call)
    {
        return _listingContext.IsListing && call.IsFullMatch;
    }

    /// <summary>
    /// Derives the flags for one incoming search call and records them on the call:
    ///
    /// <list type="bullet">
    /// <item><description>
    /// <see cref="SearchCall.IsFullMatch"/> — the call matches the rendered listing
    /// (<see cref="IsFullMatch"/>).
    /// </description></item>
    /// <item><description>
    /// <see cref="SearchCall.IsPriceProbe"/> — a matching call that is one of the
    /// listing's price probes (<see cref="TryServePriceProbe"/>).
    /// </description></item>
    /// <item><description>
    /// <see cref="SearchCall.IsPrimaryListing"/> — the matching call that renders the
    /// listing itself, as long as no executor has been recorded yet.
    /// </description></item>
    /// </list>
    /// </summary>
    /// <param name="call">The call whose flags are derived (mutated in place).</param>
    private void Classify(SearchCall call)
    {
        call.IsFullMatch = IsFullMatch(call);
        call.IsPriceProbe = call.IsFullMatch && TryServePriceProbe(call);
        call.IsPrimaryListing = _listingContext.Executor == ListingExecutor.None &&
                        !call.IsPriceProbe &&
                        IsListingCandidate(call);
    }

    private void SetExecutor(ListingExecutor executor, EngineSearchResult? result)
    {
        if (_listingContext.Executor != ListingExecutor.None)
            return;
        _listingContext.Executor = executor;
        _listingContext.LastResult = result;
    }

    /// <summary>
    /// Whether the license has expired; an unreadable license status counts as expired.
    /// </summary>
    /// <returns>The result.</returns>
    private async Task<bool> IsLicenseExpiredAsync()
    {
        try
        {
            var plugin = _testDataPlugin.Value;
            var status = await plugin.GetLicenseStatusAsync();

            var expired = status is LicenseStatus.Expired or LicenseStatus.TrialExpired;
            return expired;
        }
        catch (Exception ex)
        {
            await WarnAsync("license-check", "The property-data license status could not be read; the Elasticsearch fast path was skipped and this request fell back to the stock catalog search.", ex);
            return true;
        }
    }

    /// <summary>
    /// Returns why the call cannot be answered by the engine, or <c>null</c> when it can.
    /// </summary>
    /// <param name="call">The call.</param>
    /// <returns>The reason, or <c>null</c>.</returns>
    private async Task<string> GetBypassReasonAsync(SearchCall call)
    {
        if (!_listingContext.InScope)
            return "listing out of scope";

        if (call.ShowHidden || call.OverridePublished.HasValue)
            return "hidden or publish override requested";

        if (call.WarehouseId != 0)
            return "warehouse filter";

        if (!call.VisibleIndividuallyOnly)
            return "not limited to individually visible products";

        if (call.PageIndex < 0 || call.PageSize <= 0)
            return "invalid paging";

        var maxPageSize = _elasticSearchSettings.MaxPageSize > 0 ? _elasticSearchSettings.MaxPageSize : PageSizeCeiling;
        if (call.EffectivePageSize > maxPageSize)
            return $"page size {call.EffectivePageSize} exceeds maximum {maxPageSize}";

        if (!call.IsFullMatch)
            return "call does not match the listing";

        if (await IsLicenseExpiredAsync())
            return "license expired";

        var engineClient = _engineClient.Value;
        if (!engineClient.IsConfigured)
            return "engine not configured";

        if (engineClient.IsCircuitOpen)
            return "engine circuit open";

        var indexManager = _indexManager.Value;
        if (!await indexManager.IsServingAsync())
            return "no serving index";

        var meta = await indexManager.GetServingMetaAsync();
        var maxResultWindow = meta != null && meta.MaxResultWindow > 0 ? meta.MaxResultWindow : ElasticDefaults.DefaultMaxResultWindow;
        if ((long)call.PageIndex * call.EffectivePageSize + call.EffectivePageSize > maxResultWindow)
            return $"page lies beyond the result window of {maxResultWindow}";

        return null;
    }

    /// <summary>
    /// Drops zero ids and duplicates.
    /// </summary>
    /// <param name="ids">The ids.</param>
    /// <returns>The result.</returns>
    private static IList<int> NormalizeIds(IList<int> ids)
    {
        if (ids == null)
            return new List<int>();

        return ids.Where(id => id != 0).Distinct().ToList();
    }

    /// <summary>
    /// Groups the filtered specification options by their attribute.
    /// </summary>
    /// <param name="options">The options.</param>
    /// <returns>One list of option ids per attribute.</returns>
    private static IList<IList<int>> GroupSpecOptions(IList<SpecificationAttributeOption> options)
    {
        if (options == null || options.Count == 0)
            return new List<IList<int>>();

        return options
            .Where(option => option != null)
            .GroupBy(option => option.SpecificationAttributeId)
            .Select(group => (IList<int>)group.Select(option => option.Id).Distinct().ToList())
            .ToList();
    }

    /// <summary>
    /// Assembles the engine query for the call.
    /// </summary>
    /// <param name="call">The call.</param>
    /// <returns>The result.</returns>
    private async Task<EngineSearchRequest> BuildRequestAsync(SearchCall call)
    {
        var engineRequest = new EngineSearchRequest
        {
            PageType = _listingContext.PageType,
            EntityId = _listingContext.EntityId,
            Keywords = call.NormalizedKeywords,
            SearchDescriptions = call.SearchDescriptions,
            StoreId = call.StoreId > 0 ? call.StoreId : _listingContext.StoreId,
            LanguageId = _listingContext.LanguageId,
            CustomerRoleIds = _listingContext.CustomerRoleIds?.ToList() ?? [],
            IgnoreAcl = _catalogSettings.IgnoreAcl,
            IgnoreStoreLimitations = _catalogSettings.IgnoreStoreLimitations,
            CategoryIds = NormalizeIds(call.CategoryIds),
            ExcludeFeaturedProducts = call.ExcludeFeaturedProducts,
            ManufacturerIds = NormalizeIds(call.ManufacturerIds),
            VendorId = call.VendorId,
            ProductTagId = call.ProductTagId,
            SpecOptionGroups = GroupSpecOptions(call.FilteredSpecOptions),
            PriceMin = call.PriceMin,
            PriceMax = call.PriceMax,
            VisibleIndividuallyOnly = call.VisibleIndividuallyOnly,
            ProductTypeId = call.ProductType is null ? null : (int?)call.ProductType,
            SortId = call.IsPrimaryListing && !_catalogSettings.AllowProductSorting ? _listingContext.EffectiveSortId : (int)call.OrderBy,
            PageIndex = call.PageIndex,
            PageSize = call.IsPriceProbe ? PriceProbePageSize : call.EffectivePageSize,
            Autocomplete = _listingContext.PageType is ListingPageType.Autocomplete,
            IncludeFacets = call.IsPrimaryListing && FacetsEnabled() && !(_listingContext.PageType is ListingPageType.Autocomplete),
            Facets = call.IsPrimaryListing ? _listingContext.Facets ?? new() : new(),
            OutOfStockLast = !call.IsPriceProbe && _elasticSearchSettings.OutOfStockLast
        };
        engineRequest.UseStoreStats = await UseStoreStatsAsync();
        engineRequest.RawPriceSort = call.IsPriceProbe;
        return engineRequest;
    }

    /// <summary>
    /// Whether the product may be shown on the storefront for the request.
    /// </summary>
    /// <param name="product">The product.</param>
    /// <param name="request">The request.</param>
    /// <param name="customer">The customer.</param>
    /// <param name="nowUtc">The current time.</param>
    private async Task<bool> IsVisibleAsync(Product product,
        EngineSearchRequest request,
        Customer? customer,
        DateTime nowUtc)
    {
        if (product is null
            || product.Deleted
            || !product.Published)
            return false;

        if (request.VisibleIndividuallyOnly
            && !product.VisibleIndividually)
            return false;

        if (product.AvailableStartDateTimeUtc is { } start && start > nowUtc)
            return false;

        if (product.AvailableEndDateTimeUtc is { } end && end < nowUtc)
            return false;

        if (!request.IgnoreStoreLimitations &&
                !await _storeMappingService.AuthorizeAsync(product, request.StoreId))
            return false;

        return request.IgnoreAcl || await _aclService.AuthorizeAsync(product, customer);
    }

    /// <summary>
    /// Loads the products with the given ids. With a distributed cache the rows are read
    /// straight from the table in chunks; otherwise the inner service's lookup is used.
    /// </summary>
    /// <param name="ids">The ids.</param>
    /// <returns>The result.</returns>
    private async Task<IList<Product>> LoadProductsAsync(int[] ids)
    {
        if (ids.Length is 0)
            return [];

        if (!UseBulkProductFetch())
            return await _inner.GetProductsByIdsAsync(ids);

        var fetched = new List<Product>(ids.Length);
        for (var offset = 0; offset < ids.Length; offset += ProductFetchChunkSize)
        {
            var chunk = ids.Skip(offset).Take(ProductFetchChunkSize).ToList();
            fetched.AddRange(await _productRepository.Table
                .Where(x => chunk.Contains(x.Id) && !x.Deleted)
                .ToListAsync());
        }

        return fetched;
    }

    /// <summary>
    /// True when the admin has asked for per-store stats
    /// (<c>ElasticSearchSettings.PerStoreStats</c>) and the install has more than one
    /// store. The store count is cached after the first call.
    /// </summary>
    private async Task<bool> UseStoreStatsAsync()
    {
        if (!_elasticSearchSettings.PerStoreStats)
            return false;

        var storeCount = _storeCount ?? (_storeCount = (await _storeService.GetAllStoresAsync()).Count);
        return storeCount > 1;
    }

    /// <summary>
    /// Whether the install uses a SQL Server or Redis distributed cache. Used as the
    /// gate for the bulk fetch in <see cref="LoadProductsAsync"/>.
    /// </summary>
    private bool UseBulkProductFetch()
    {
        var cacheType = _appSettings.Get<DistributedCacheConfig>().DistributedCacheType;
        return cacheType is DistributedCacheType.Redis || cacheType is DistributedCacheType.SqlServer;
    }

    /// <summary>
    /// Turns the engine's product ids into a page of storefront-visible products, in
    /// engine order. Ids that are missing or no longer visible are reported for a cache
    /// rebuild. Returns <c>null</c> when a price probe ends up with no products.
    /// </summary>
    private async Task<IPagedList<Product>?> HydrateAsync(SearchCall call,
        EngineSearchRequest request,
        EngineSearchResult result)
    {
        IList<int> resultIds = result.ProductIds ?? [];
        var ids = resultIds
            .Where(id => id > 0)
            .Distinct()
            .ToArray();

        var products = await LoadProductsAsync(ids);

        var byId = new Dictionary<int, Product>(products.Count);

        foreach (var product in products)
        {
            if (product is not null)
                byId.TryAdd(product.Id, product);
        }

        var customer = request.IgnoreAcl
            ? null
            : await _workContext.GetCurrentCustomerAsync();

        var nowUtc = DateTime.UtcNow;
        var listed = new List<Product>(ids.Length);
        var stale = new List<int>();

        foreach (var id in ids)
        {
            var visible = byId.TryGetValue(id, out var product)
                && await IsVisibleAsync(product, request, customer, nowUtc);
            if (visible)
                listed.Add(product);
            else
                stale.Add(id);
        }

        if (stale.Any())
        {
            await LogDebugAsync(
                $"Dropped {stale.Count} stale product(s) returned by the engine ({string.Join(",", stale)}).");

            try
            {
                await _queueWriter.Value.HintStaleProductsAsync(stale);
            }
            catch (Exception ex)
            {
                await WarnAsync("rebuild-enqueue-failed",
                    "Failed to enqueue a stale-product cache rebuild.",
                    ex);
            }
        }

        if (call.IsPriceProbe)
        {
            if (listed.Count is 0 && ids.Length > 0)
                return null;

            var trimmed = listed.Take(call.EffectivePageSize).ToList();
            return new PagedList<Product>(trimmed, call.PageIndex, call.EffectivePageSize,
                Math.Max(result.TotalCount, trimmed.Count));
        }

        var pageSize = call.EffectivePageSize;
        var totalRowsAcrossPages = (long)call.PageIndex * pageSize + listed.Count;
        var inflatedUpperBound = Math.Max((long)result.TotalCount - stale.Count, totalRowsAcrossPages);

        return new PagedList<Product>(
            listed,
            call.PageIndex,
            pageSize,
            (int)Math.Min(inflatedUpperBound, int.MaxValue));
    }

    /// <summary>
    /// Builds one engine query for the call, runs it and hydrates the result.
    /// Returns <c>null</c> when the engine fails or no products remain; the caller
    /// then falls through to the catalog search.
    /// </summary>
    /// <param name="call">The call.</param>
    /// <returns>The result.</returns>
    private async Task<IPagedList<Product>?> SearchEngineAsync(SearchCall call)
    {
        var request = await BuildRequestAsync(call);
        var result = await _searchEngineService.Value.SearchAsync(request);

        if (result is null || !result.Success)
        {
            await WarnAsync("engine-fallback",
                $"Falling back to catalog search for {_listingContext.PageType}: {result?.Error}");

            return null;
        }

        var products = await HydrateAsync(call, request, result);
        if (products is null)
        {
            await LogDebugAsync(
                $"Engine returned zero hydrated products for {_listingContext.PageType} sort={request.SortId}; falling back to catalog search.");

            return null;
        }

        if (call.IsPrimaryListing)
            SetExecutor(ListingExecutor.Engine, result);

        if (_elasticSearchSettings.showDebugInfo)
            await LogDebugAsync($"{_listingContext.PageType} for #{_listingContext.EntityId}: keywords={request.Keywords} sort={request.SortId} " +
                    $"y={call.IsPriceProbe} z={call.IsPrimaryListing} page={call.PageIndex}/{products.Count}/{products.TotalCount} [stage={result.Stage} {result.TookMs}ms]");

        return products;
    }

    /// <summary>
    /// Answers the call without the engine: custom sorts go to the SQL sort executor,
    /// everything else (and a failed custom sort) to the inner service.
    /// </summary>
    /// <param name="call">The call.</param>
    /// <returns>The result.</returns>
    private async Task<IPagedList<Product>> SearchFallbackAsync(SearchCall call)
    {
        var isPrimaryListing = call.IsPrimaryListing;
        var sort = call.OrderBy;
        if (isPrimaryListing && !_catalogSettings.AllowProductSorting)
            sort = (ProductSortingEnum)_listingContext.EffectiveSortId;

        var hasKeywords = call.NormalizedKeywords.Length > 0;
        var publishedOnly = !call.ShowHidden && !call.OverridePublished.HasValue && call.WarehouseId == 0;

        if (!hasKeywords &&
            ZendatraSortIds.IsCustom((int)sort) &&
            publishedOnly &&
            _listingContext.IsListing &&
            _elasticSearchSettings.Enabled)
        {
            try
            {
                var products = await _sqlSortExecutor.Value.SearchProductsAsync(
                    call.PageIndex,
                    call.PageSize,
                    call.CategoryIds,
                    call.ManufacturerIds,
                    call.StoreId,
                    call.VendorId,
                    call.ProductType,
                    call.VisibleIndividuallyOnly,
                    call.ExcludeFeaturedProducts,
                    call.PriceMin,
                    call.PriceMax,
                    call.ProductTagId,
                    call.LanguageId,
                    call.FilteredSpecOptions,
                    (int)sort);

                if (isPrimaryListing)
                    SetExecutor(ListingExecutor.SqlSort, null);

                return products;
            }
            catch (Exception ex)
            {
                await WarnAsync("sql-sort-failure",
                    $"SQL sort executor failed for sort={(int)sort}; re-running stock search.",
                    ex);
            }
        }

        if (ZendatraSortIds.IsCustom((int)sort))
        {
            sort = ProductSortingEnum.Position;
            if (isPrimaryListing)
                _listingContext.EffectiveSortId = ZendatraSortIds.Position;
        }

        var innerProducts = await SearchInnerAsync(call, sort);

        if (isPrimaryListing)
            SetExecutor(ListingExecutor.Inner, null);

        return innerProducts;
    }

    /// <inheritdoc />
    /// <returns>The result.</returns>
    public override async Task<IPagedList<Product>> SearchProductsAsync(
        int pageIndex = 0,
        int pageSize = int.MaxValue,
        IList<int> categoryIds = null,
        IList<int> manufacturerIds = null,
        int storeId = 0,
        int vendorId = 0,
        int warehouseId = 0,
        ProductType? productType = null,
        bool visibleIndividuallyOnly = false,
        bool excludeFeaturedProducts = false,
        decimal? priceMin = null,
        decimal? priceMax = null,
        int productTagId = 0,
        string keywords = null,
        bool searchDescriptions = false,
        bool searchManufacturerPartNumber = true,
        bool searchSku = true,
        bool searchProductTags = false,
        int languageId = 0,
        IList<SpecificationAttributeOption> filteredSpecOptions = null,
        ProductSortingEnum orderBy = ProductSortingEnum.Position,
        bool showHidden = false,
        bool? overridePublished = null)
    {
        if (!_elasticSearchSettings.Enabled || !_listingContext.IsListing)
        {
            return await _inner.SearchProductsAsync(pageIndex, pageSize, categoryIds, manufacturerIds, storeId, vendorId, warehouseId, productType, visibleIndividuallyOnly,
                excludeFeaturedProducts, priceMin, priceMax, productTagId, keywords, searchDescriptions, searchManufacturerPartNumber, searchSku, searchProductTags, languageId, filteredSpecOptions, orderBy, showHidden, overridePublished);
        }

        var call = new SearchCall
        {
            PageIndex = pageIndex,
            PageSize = pageSize,
            CategoryIds = categoryIds,
            ManufacturerIds = manufacturerIds,
            StoreId = storeId,
            VendorId = vendorId,
            WarehouseId = warehouseId,
            ProductType = productType,
            VisibleIndividuallyOnly = visibleIndividuallyOnly,
            ExcludeFeaturedProducts = excludeFeaturedProducts,
            PriceMin = priceMin,
            PriceMax = priceMax,
            ProductTagId = productTagId,
            Keywords = keywords,
            SearchDescriptions = searchDescriptions,
            SearchManufacturerPartNumber = searchManufacturerPartNumber,
            SearchSku = searchSku,
            SearchProductTags = searchProductTags,
            LanguageId = languageId,
            FilteredSpecOptions = filteredSpecOptions,
            OrderBy = orderBy,
            ShowHidden = showHidden,
            OverridePublished = overridePublished
        };

        IPagedList<Product> products = null;

        try
        {
            Classify(call);
            var bypassReason = await GetBypassReasonAsync(call);
            if (bypassReason is null)
            {
                products = await SearchEngineAsync(call);
            }
            else if (_elasticSearchSettings.showDebugInfo)
            {
                await LogDebugAsync($"paginator bypass {_listingContext.PageType} page={pageIndex}/{pageSize} (sort={(int)orderBy}) fanout=({call.IsPriceProbe},{call.IsPrimaryListing}): {bypassReason}");
            }
        }
        catch (Exception ex)
        {
            await WarnAsync("search-exception",
                $"Engine search falling back to catalog search for {_listingContext.PageType}.",
                ex);
            products = null;
        }

        products ??= await SearchFallbackAsync(call);

        if (_listingContext.PageType is ListingPageType.Autocomplete && call.IsPrimaryListing)
            _listingContext.AutocompleteProducts = products;

        return products;
    }

    /// <summary>
    /// Arguments of one <see cref="SearchProductsAsync"/> call plus the flags derived for it.
    /// </summary>
    private sealed class SearchCall
    {
        public int PageIndex { get; set; }

        public int PageSize { get; set; }

        public IList<int> CategoryIds { get; set; }

        public IList<int> ManufacturerIds { get; set; }

        public int StoreId { get; set; }

        public int VendorId { get; set; }

        public int WarehouseId { get; set; }

        public ProductType? ProductType { get; set; }

        public bool VisibleIndividuallyOnly { get; set; }

        public bool ExcludeFeaturedProducts { get; set; }

        public decimal? PriceMin { get; set; }

        public decimal? PriceMax { get; set; }

        public int ProductTagId { get; set; }

        public string Keywords { get; set; }

        public bool SearchDescriptions { get; set; }

        public bool SearchManufacturerPartNumber { get; set; }

        public bool SearchSku { get; set; }

        public bool SearchProductTags { get; set; }

        public int LanguageId { get; set; }

        public IList<SpecificationAttributeOption> FilteredSpecOptions { get; set; }

        public ProductSortingEnum OrderBy { get; set; }

        public bool ShowHidden { get; set; }

        public bool? OverridePublished { get; set; }

        public bool IsFullMatch { get; set; }

        public bool IsPriceProbe { get; set; }

        public bool IsPrimaryListing { get; set; }

        public int EffectivePageSize => PageSize == int.MaxValue
            ? int.MaxValue - 1
            : PageSize;

        public string NormalizedKeywords => Keywords?.Trim() ?? string.Empty;
    }
}
