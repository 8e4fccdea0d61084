/*
 * Compares catalog product searches run through the decorator's inner product service against the
 * search engine service, over a set of generated category listing queries, and returns a report of
 * matches, mismatches, skipped samples and the first error. RunAsync requires the registered
 * IProductService to be a ProductServiceDecoratorBase so it can reach Inner for the database
 * baseline. It then generates samples and, for each one, runs the database search, skips samples
 * whose total exceeds the engine page cap, builds an equivalent engine request, and compares
 * totals and id sets. Samples come from a fixed random seed over categories that hold visible
 * products, and filter data for each category (subtree ids, distinct prices, filterable
 * specification options) is cached for the run. Debug messages are written only when showDebugInfo
 * is set, and error logging swallows its own failures.
 */
using System.Diagnostics;
using System.Globalization;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Catalog;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Query;
using MelveVo.Plugin.Search.Elastic.Services.Sorting;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Search.Elastic.Services.Diagnostics;

public class ParityHarness
{
    /// <summary>
    /// A fixed seed means unchanged catalog data yields the same sequence of samples on every run.
    /// </summary>
    private const int SampleSeed = 12345;
    /// <summary>
    /// Used when the requested count is zero or negative; for example 0 becomes 50, 30 stays 30,
    /// and 800 is capped to MaxSamples, 500.
    /// </summary>
    private const int DefaultSamples = 50;
    private const int MaxSamples = 500;
    /// <summary>
    /// Serves as the page size for both searches and as the database total above which a sample is
    /// skipped, because a single page of 1000 could not hold every id needed for a full set
    /// comparison.
    /// </summary>
    private const int EngineMaximum = 1000;
    /// <summary>
    /// Each side of a mismatch detail lists at most 20 differing ids.
    /// </summary>
    private const int MaxDifferenceIds = 20;
    /// <summary>
    /// Only the first 100 mismatches keep details; later ones are only counted.
    /// </summary>
    private const int MaxMismatchDetails = 100;
    /// <summary>
    /// Bounds generation at five attempts per wanted sample, so repeated duplicate signatures
    /// cannot loop forever. A small catalog may therefore yield fewer samples than requested.
    /// </summary>
    private const int GenerationAttemptMultiplier = 5;
    /// <summary>
    /// Stops the ancestor walk after 100 steps even if ParentCategoryId values form a cycle.
    /// </summary>
    private const int MaximumParentWalkDepth = 100;
    private const string NotDecoratedResource = "Admin.MelveVo.Search.Elastic.Diagnostics.Parity.NotDecorated";
    private const string NoCategoriesResource = "Admin.MelveVo.Search.Elastic.Diagnostics.Parity.NoCategories";
    private const string SampleFailedResource = "Admin.MelveVo.Search.Elastic.Diagnostics.Parity.SampleFailed";
    private const string UnknownErrorResource = "Admin.MelveVo.Search.Elastic.Diagnostics.UnknownError";

    private readonly CatalogSettings _catalogSettings;
    private readonly ElasticSearchSettings _settings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly ICustomerService _customerService;
    private readonly ILocalizationService _localizationService;
    private readonly ILogger _logger;
    private readonly IProductService _productService;
    private readonly IRepository<Category> _categoryRepository;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<ProductCategory> _productCategoryRepository;
    private readonly IRepository<ProductSpecificationAttribute> _productSpecificationAttributeRepository;
    private readonly IRepository<SpecificationAttributeOption> _specificationAttributeOptionRepository;
    private readonly ISearchEngineService _searchEngineService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    public ParityHarness(CatalogSettings catalogSettings,
        ElasticSearchSettings settings,
        ZENDATRALogger zendatraLogger,
        ICustomerService customerService,
        ILocalizationService localizationService,
        ILogger logger,
        IProductService productService,
        IRepository<Category> categoryRepository,
        IRepository<Product> productRepository,
        IRepository<ProductCategory> productCategoryRepository,
        IRepository<ProductSpecificationAttribute> productSpecificationAttributeRepository,
        IRepository<SpecificationAttributeOption> specificationAttributeOptionRepository,
        ISearchEngineService searchEngineService,
        IStoreContext storeContext,
        IWorkContext workContext)
    {
        _catalogSettings = catalogSettings;
        _settings = settings;
        _zendatraLogger = zendatraLogger;
        _customerService = customerService;
        _localizationService = localizationService;
        _logger = logger;
        _productService = productService;
        _categoryRepository = categoryRepository;
        _productRepository = productRepository;
        _productCategoryRepository = productCategoryRepository;
        _productSpecificationAttributeRepository = productSpecificationAttributeRepository;
        _specificationAttributeOptionRepository = specificationAttributeOptionRepository;
        _searchEngineService = searchEngineService;
        _storeContext = storeContext;
        _workContext = workContext;
    }

    /// <summary>
    /// Debug output goes to the plugin logger only when showDebugInfo is enabled, so a parity run
    /// is otherwise silent.
    /// </summary>
    private async Task LogDebugAsync(string message)
    {
        if (_settings.showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Prefixes the message with the plugin system name and the exception message. Any exception
    /// thrown by the logger itself is swallowed, so the caller still returns its report.
    /// </summary>
    private async Task LogErrorAsync(string message, Exception exception)
    {
        try
        {
            await _logger.ErrorAsync($"{PluginLog.SystemName}: {message} - {exception.Message}", exception);
        }
        catch
        {
            // Parity must never fail because diagnostics could not be persisted.
        }
    }

    /// <summary>
    /// Invariant "G" formatting keeps signatures and descriptions independent of the current
    /// culture. A null value yields an empty string, so an open bound shows as "Price 10-".
    /// </summary>
    private static string FormatDecimal(decimal? value)
    {
        return value?.ToString("G", CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Never throws to the caller. Failures are placed in report.Error and the partially filled
    /// report is returned, with counters reflecting only the samples processed before the failure.
    /// </summary>
    public async Task<ParityReport> RunAsync(int samples)
    {
        var report = new ParityReport();

        try
        {
            // The database baseline is taken from the decorator's Inner service. Without a
            // decorator there is nothing to compare against, so the run stops with a localized
            // error and zero samples.
            var decorator = _productService as ProductServiceDecoratorBase;
            if (decorator == null)
            {
                report.Error = await _localizationService.GetResourceAsync(NotDecoratedResource);
                return report;
            }

            var innerService = decorator.Inner;
            // The current store, language and customer roles feed both searches, so the two sides
            // are queried under the same context.
            var store = await _storeContext.GetCurrentStoreAsync();
            var customer = await _workContext.GetCurrentCustomerAsync();
            var language = await _workContext.GetWorkingLanguageAsync();
            var roleIds = await _customerService.GetCustomerRoleIdsAsync(customer, showHidden: false);

            var targetSamples = samples <= 0 ? DefaultSamples : Math.Min(samples, MaxSamples);
            // The timer spans sample generation and every comparison, and its elapsed time appears
            // only in the finish message.
            var watch = Stopwatch.StartNew();
            var sampleList = await GenerateSamplesAsync(targetSamples);
            // An empty list means no published category holds a visible product.
            if (!sampleList.Any())
            {
                report.Error = await _localizationService.GetResourceAsync(NoCategoriesResource);
                return report;
            }

            await LogDebugAsync(string.Format(
                CultureInfo.InvariantCulture,
                "Parity started. Samples={0}, StoreId={1}, LanguageId={2}, RoleIds=[{3}], IgnoreAcl={4}, IgnoreStoreLimits={5}",
                sampleList.Count,
                store.Id,
                language.Id,
                string.Join(",", roleIds),
                _catalogSettings.IgnoreAcl,
                _catalogSettings.IgnoreStoreLimitations));

            foreach (var sample in sampleList)
            {
                var sqlProducts = await SearchSqlProductsAsync(
                    innerService,
                    sample,
                    store.Id,
                    language.Id);
                // A null paged list is treated as zero results.
                var sqlTotal = sqlProducts?.TotalCount ?? 0;

                // An over-cap sample counts toward Samples and Skipped but not toward Matches or
                // Mismatches, and the engine is not queried for it.
                if (sqlTotal > EngineMaximum)
                {
                    report.Samples++;
                    report.Skipped++;
                    await LogDebugAsync(string.Format(
                        CultureInfo.InvariantCulture,
                        "Parity skipped over-cap sample. TotalCount={0}. Description={1}",
                        sqlTotal,
                        sample.Description));
                    continue;
                }

                var engineRequest = BuildEngineRequest(sample, store.Id, language.Id, roleIds);
                var engineResult = await _searchEngineService.SearchAsync(engineRequest);

                // An engine failure ends the whole run. The error text combines the sample
                // description and the engine message, or a localized fallback, and the remaining
                // samples are not run.
                if (engineResult == null || !engineResult.Success)
                {
                    var error = !string.IsNullOrWhiteSpace(engineResult?.Error)
                        ? engineResult!.Error!
                        : await _localizationService.GetResourceAsync(UnknownErrorResource);
                    report.Error = string.Format(
                        await _localizationService.GetResourceAsync(SampleFailedResource),
                        sample.Description,
                        error);
                    break;
                }

                report.Samples++;

                // Sets ignore order and duplicates, so the same ids returned in a different order
                // still match.
                var sqlIds = new HashSet<int>((sqlProducts ?? Enumerable.Empty<Product>()).Select(product => product.Id));
                var engineIds = new HashSet<int>(engineResult.ProductIds ?? new List<int>());
                // Both the totals and the id sets must agree. For example, totals of 12 and 12
                // with one differing id count as a mismatch.
                var isMatch = sqlTotal == engineResult.TotalCount && sqlIds.SetEquals(engineIds);

                await LogDebugAsync(string.Format(
                    CultureInfo.InvariantCulture,
                    "Parity sample {0}. SqlTotal={1}, EngineTotal={2}. Description={3}",
                    isMatch ? "matched" : "mismatched",
                    sqlTotal,
                    engineResult.TotalCount,
                    sample.Description));

                if (isMatch)
                {
                    report.Matches++;
                    continue;
                }

                report.Mismatches++;

                if (report.MismatchDetails.Count < MaxMismatchDetails)
                {
                    // The differences are computed in both directions, sorted ascending and
                    // truncated to MaxDifferenceIds, so the detail stays small even when whole
                    // pages disagree.
                    report.MismatchDetails.Add(new ParityMismatch
                    {
                        Description = sample.Description,
                        EngineTotal = engineResult.TotalCount,
                        SqlTotal = sqlTotal,
                        OnlyInEngine = engineIds.Except(sqlIds).OrderBy(id => id).Take(MaxDifferenceIds).ToList(),
                        OnlyInSql = sqlIds.Except(engineIds).OrderBy(id => id).Take(MaxDifferenceIds).ToList()
                    });
                }
            }

            // Also written after an engine failure ends the loop early, in which case Error
            // carries that failure.
            await LogDebugAsync(string.Format(
                CultureInfo.InvariantCulture,
                "Parity finished in {0}ms. Samples={1}, Matches={2}, Mismatches={3}, Skipped={4}, Error={5}",
                watch.ElapsedMilliseconds,
                report.Samples,
                report.Matches,
                report.Mismatches,
                report.Skipped,
                report.Error));
        }
        catch (Exception exception)
        {
            // Any unexpected exception, including one raised during generation, ends the run with
            // its message as the report error.
            report.Error = exception.Message;
            await LogErrorAsync("Parity harness failed", exception);
        }

        return report;
    }

    /// <summary>
    /// Loads published, non-deleted categories once and builds an id map and a children lookup from
    /// them. It then repeatedly draws a random candidate category, attaches optional specification,
    /// price and featured filters, and keeps each sample whose signature has not been seen before.
    /// </summary>
    private async Task<IList<ParitySample>> GenerateSamplesAsync(int count)
    {
        var samples = new List<ParitySample>();
        var categories = await _categoryRepository.Table
            .Where(category => category.Published && !category.Deleted)
            .ToListAsync();
        var categoriesById = categories.ToDictionary(category => category.Id);
        // Root categories are grouped under parent id 0. Children of unpublished or deleted
        // categories are absent from the lookup.
        var childIdsByParent = categories.ToLookup(category => category.ParentCategoryId, category => category.Id);
        var categoryIds = await GetCatalogCategoryIdsAsync(categoriesById);

        if (!categoryIds.Any())
            return samples;

        var random = new Random(SampleSeed);
        // The featured exclusion is varied only when featured products are neither ignored nor
        // included in normal lists; otherwise it stays false.
        var hasFeaturedProductSetting = !_catalogSettings.IgnoreFeaturedProducts && !_catalogSettings.IncludeFeaturedProductsInNormalLists;
        var filtersByCategory = new Dictionary<int, ParityCategoryFilters>();
        var seenSignatures = new HashSet<string>(StringComparer.Ordinal);

        // The loop stops when enough samples exist or the attempts run out. For example, a count
        // of 50 allows at most 250 attempts.
        for (var attempt = 0; attempt < count * GenerationAttemptMultiplier && samples.Count < count; attempt++)
        {
            var categoryId = categoryIds[random.Next(categoryIds.Count)];
            // The filter queries run once per category, and later draws of the same category reuse
            // the cached result.
            if (!filtersByCategory.TryGetValue(categoryId, out var filters))
            {
                filters = await GetCategoryFiltersAsync(categoryId, childIdsByParent);
                filtersByCategory[categoryId] = filters;
            }

            var sample = new ParitySample { CategoryId = categoryId, AffectedCategoryIds = filters.CategoryIds };

            // Each filter kind is added with a probability of one half when data exists. The order
            // and number of random.Next calls determine every later draw for the seed, so
            // reordering these steps changes all generated samples.
            IList<int> specOptionIds = filters.SpecificationOptions.Any() && random.Next(2) == 0
                ? SelectSpecOptionIds(random, filters.SpecificationOptions)
                : new List<int>();

            if (filters.Prices.Any() && random.Next(2) == 0)
                SelectPriceRange(random, filters.Prices, sample);

            // Short-circuiting means random.Next is called here only when the featured setting
            // applies, so that setting also shifts the random sequence.
            sample.ExcludeFeaturedProducts = hasFeaturedProductSetting && random.Next(2) == 0;

            // The signature is built before the options are loaded, so a duplicate is discarded
            // without a database call. A discarded duplicate still uses up an attempt.
            var signature = CreateSampleSignature(sample, specOptionIds);
            if (!seenSignatures.Add(signature))
                continue;

            if (specOptionIds.Any())
                sample.SpecificationOptions = await _specificationAttributeOptionRepository.GetByIdsAsync(specOptionIds);

            sample.Description = BuildSampleDescription(sample, categoriesById);
            samples.Add(sample);
        }

        return samples;
    }

    /// <summary>
    /// Picks one attribute uniformly from the distinct attribute ids, then one of its options, and
    /// with probability one half a second, different option of the same attribute. The caller
    /// guarantees the option list is not empty.
    /// </summary>
    private static IList<int> SelectSpecOptionIds(Random random, IList<(int OptionId, int AttributeId)> options)
    {
        var attributeIds = options.Select(option => option.AttributeId).Distinct().ToList();
        var attributeId = attributeIds[random.Next(attributeIds.Count)];
        var optionIdsInAttribute = options.Where(option => option.AttributeId == attributeId).Select(option => option.OptionId).ToList();
        var firstIndex = random.Next(optionIdsInAttribute.Count);
        var optionIds = new List<int> { optionIdsInAttribute[firstIndex] };

        if (optionIdsInAttribute.Count > 1 && random.Next(2) == 0)
        {
            // The second index is drawn from Count - 1 slots and shifted past the first, so it
            // never repeats the first and stays uniform. For example, with four options and a
            // first index of 1, a draw of 1 becomes 2 and a draw of 0 stays 0.
            var secondIndex = random.Next(optionIdsInAttribute.Count - 1);
            if (secondIndex >= firstIndex)
                secondIndex++;

            optionIds.Add(optionIdsInAttribute[secondIndex]);
        }

        // Sorting makes the signature independent of the order in which options were picked.
        return optionIds.OrderBy(id => id).ToList();
    }

    /// <summary>
    /// Draws two prices from the distinct list, which may land on the same price, and orders them.
    /// It then sets both bounds, only the minimum, or only the maximum. For example, draws of 30
    /// and 10 are swapped to 10 and 30, and case 1 sets PriceMin to 10 with no maximum.
    /// </summary>
    private static void SelectPriceRange(Random random, IList<decimal> prices, ParitySample sample)
    {
        var firstPrice = prices[random.Next(prices.Count)];
        var secondPrice = prices[random.Next(prices.Count)];
        if (firstPrice > secondPrice)
        {
            (firstPrice, secondPrice) = (secondPrice, firstPrice);
        }

        switch (random.Next(3))
        {
            case 0:
                sample.PriceMin = firstPrice;
                sample.PriceMax = secondPrice;
                break;
            case 1:
                sample.PriceMin = firstPrice;
                break;
            default:
                sample.PriceMax = secondPrice;
                break;
        }
    }

    /// <summary>
    /// Samples with the same category, option ids, bounds and featured flag produce the same string
    /// and are treated as duplicates. For example, category 7 with options 3 and 9 and only a
    /// minimum of 10 gives "7|3,9|10||0".
    /// </summary>
    private static string CreateSampleSignature(ParitySample sample, IList<int> specOptionIds)
    {
        return string.Join("|", new[]
        {
            sample.CategoryId.ToString(CultureInfo.InvariantCulture),
            string.Join(",", specOptionIds.Select(id => id.ToString(CultureInfo.InvariantCulture))),
            FormatDecimal(sample.PriceMin),
            FormatDecimal(sample.PriceMax),
            sample.ExcludeFeaturedProducts ? "1" : "0"
        });
    }

    /// <summary>
    /// Produces text such as "Category 7 Shoes; 3 affected subcategories; Attribute 2, Options 3,9;
    /// Price 10-; Featured excluded" for logs and mismatch details.
    /// </summary>
    private static string BuildSampleDescription(ParitySample sample, IDictionary<int, Category> categoriesById)
    {
        var categoryName = categoriesById.TryGetValue(sample.CategoryId, out var category) ? category.Name : string.Empty;
        var parts = new List<string>
        {
            FormattableString.Invariant($"Category {sample.CategoryId} {categoryName}")
        };

        // The subtree list includes the category itself, so one is subtracted.
        if (sample.AffectedCategoryIds.Count > 1)
            parts.Add(FormattableString.Invariant($"{sample.AffectedCategoryIds.Count - 1} affected subcategories"));

        if (sample.SpecificationOptions.Any())
        {
            // Only the first option's attribute is shown, since SelectSpecOptionIds draws every
            // option from a single attribute.
            parts.Add(FormattableString.Invariant(
                $"Attribute {sample.SpecificationOptions[0].SpecificationAttributeId}, Options {string.Join(",", sample.SpecificationOptions.Select(option => option.Id))}"));
        }

        if (sample.PriceMin.HasValue || sample.PriceMax.HasValue)
            parts.Add($"Price {FormatDecimal(sample.PriceMin)}-{FormatDecimal(sample.PriceMax)}");

        if (sample.ExcludeFeaturedProducts)
            parts.Add("Featured excluded");

        return string.Join("; ", parts);
    }

    /// <summary>
    /// Returns the sorted ids of published, non-deleted categories mapped to at least one
    /// published, non-deleted, individually visible product. When subcategory products are shown,
    /// their published ancestors are added as well.
    /// </summary>
    private async Task<IList<int>> GetCatalogCategoryIdsAsync(IDictionary<int, Category> categoriesById)
    {
        var productCategoryIds = await (from productCategory in _productCategoryRepository.Table
                                        join product in _productRepository.Table
                                            on productCategory.ProductId equals product.Id
                                        where product.Published && !product.Deleted && product.VisibleIndividually
                                        select productCategory.CategoryId)
            .Distinct()
            .ToListAsync();

        // The ContainsKey filter drops mappings to categories that are unpublished, deleted or
        // missing.
        var categoryIds = new HashSet<int>(productCategoryIds.Where(categoriesById.ContainsKey));

        if (_catalogSettings.ShowProductsFromSubcategories)
        {
            // Iterates a snapshot because ancestors are added to the same set inside the loop.
            foreach (var categoryId in categoryIds.ToList())
            {
                var parentId = categoriesById[categoryId].ParentCategoryId;
                var depth = 0;

                // The walk ends at parent id 0, at an ancestor absent from the published map, or
                // after MaximumParentWalkDepth steps.
                while (parentId > 0 && depth++ < MaximumParentWalkDepth && categoriesById.TryGetValue(parentId, out var parent))
                {
                    categoryIds.Add(parent.Id);
                    parentId = parent.ParentCategoryId;
                }
            }
        }

        // Sorting fixes the list order, so a random index selects the same category for the same
        // data and seed.
        return categoryIds.OrderBy(id => id).ToList();
    }

    /// <summary>
    /// Collects the category and all of its reachable published descendants by breadth-first
    /// traversal. It then queries the distinct prices and the filterable specification option and
    /// attribute pairs of visible products in that subtree.
    /// </summary>
    private async Task<ParityCategoryFilters> GetCategoryFiltersAsync(int categoryId, ILookup<int, int> childIdsByParent)
    {
        // The set doubles as the visited marker, so a cycle or a repeated child id is never queued
        // twice.
        var affectedCategoryIds = new HashSet<int> { categoryId };

        var queue = new Queue<int>();
        queue.Enqueue(categoryId);

        while (queue.Count > 0)
        {
            // An ILookup returns an empty sequence for a key it does not hold, so leaf categories
            // end their branch without a check.
            foreach (var childId in childIdsByParent[queue.Dequeue()])
            {
                if (!affectedCategoryIds.Add(childId))
                    continue;

                queue.Enqueue(childId);
            }
        }

        var categoryIds = affectedCategoryIds.ToList();

        var filters = new ParityCategoryFilters
        {
            CategoryIds = categoryIds
        };

        var priceQuery = from product in _productRepository.Table
                         join productCategory in _productCategoryRepository.Table
                             on product.Id equals productCategory.ProductId
                         where product.Published && !product.Deleted && product.VisibleIndividually &&
                               categoryIds.Contains(productCategory.CategoryId)
                         select product.Price;

        // Only product specification mappings with AllowFiltering set contribute options, since
        // only those can be used as listing filters.
        var specificationOptionQuery = from product in _productRepository.Table
                       join productCategory in _productCategoryRepository.Table
                           on product.Id equals productCategory.ProductId
                       join productSpecificationAttribute in _productSpecificationAttributeRepository.Table
                           on product.Id equals productSpecificationAttribute.ProductId
                       join option in _specificationAttributeOptionRepository.Table
                           on productSpecificationAttribute.SpecificationAttributeOptionId equals option.Id
                       where product.Published && !product.Deleted && product.VisibleIndividually &&
                             categoryIds.Contains(productCategory.CategoryId) &&
                             productSpecificationAttribute.AllowFiltering
                       select new { OptionId = productSpecificationAttribute.SpecificationAttributeOptionId, AttributeId = option.SpecificationAttributeId };

        // Distinct values are computed in the database and sorted in memory, so index-based random
        // picks are reproducible.
        filters.Prices = (await priceQuery.Distinct().ToListAsync()).OrderBy(price => price).ToList();
        // Sorting by attribute and then by option gives SelectSpecOptionIds a stable order to pick
        // from.
        filters.SpecificationOptions = (await specificationOptionQuery.Distinct().ToListAsync())
            .Select(option => (option.OptionId, option.AttributeId))
            .OrderBy(option => option.AttributeId)
            .ThenBy(option => option.OptionId)
            .ToList();

        return filters;
    }

    /// <summary>
    /// Requests the first page of up to EngineMaximum visible products in the sample's subtree,
    /// sorted newest first with hidden items excluded. Specification options are passed only when
    /// the sample has some, and null is used otherwise.
    /// </summary>
    private static Task<IPagedList<Product>> SearchSqlProductsAsync(IProductService innerService, ParitySample sample, int storeId, int languageId)
    {
        return innerService.SearchProductsAsync(
            pageIndex: 0,
            pageSize: EngineMaximum,
            categoryIds: sample.AffectedCategoryIds.ToList(),
            manufacturerIds: null,
            storeId: storeId,
            vendorId: 0,
            warehouseId: 0,
            productType: null,
            visibleIndividuallyOnly: true,
            excludeFeaturedProducts: sample.ExcludeFeaturedProducts,
            priceMin: sample.PriceMin,
            priceMax: sample.PriceMax,
            productTagId: 0,
            keywords: null,
            searchDescriptions: false,
            searchManufacturerPartNumber: true,
            searchSku: true,
            searchProductTags: false,
            languageId: languageId,
            filteredSpecOptions: sample.SpecificationOptions.Any() ? sample.SpecificationOptions.ToList() : null,
            orderBy: ProductSortingEnum.CreatedOn,
            showHidden: false);
    }

    /// <summary>
    /// Mirrors the database search parameters: the same category subtree, price bounds, featured
    /// flag, page size and newest-first sorting, with facets turned off.
    /// </summary>
    private EngineSearchRequest BuildEngineRequest(ParitySample sample, int storeId, int languageId, IList<int> roleIds)
    {
        var request = new EngineSearchRequest
        {
            RequestKind = EngineRequestKind.Admin,
            PageType = ListingPageType.Category,
            EntityId = sample.CategoryId,
            StoreId = storeId,
            LanguageId = languageId,
            CustomerRoleIds = roleIds.ToList(),
            IgnoreAcl = _catalogSettings.IgnoreAcl || !roleIds.Any(),
            IgnoreStoreLimitations = _catalogSettings.IgnoreStoreLimitations,
            CategoryIds = sample.AffectedCategoryIds.ToList(),
            ExcludeFeaturedProducts = sample.ExcludeFeaturedProducts,
            PriceMin = sample.PriceMin,
            PriceMax = sample.PriceMax,
            VisibleIndividuallyOnly = true,
            SortId = ZendatraSortIds.Newest,
            PageIndex = 0,
            PageSize = EngineMaximum,
            IncludeFacets = false
        };

        if (sample.SpecificationOptions.Any())
        {
            // All chosen options go into a single group, and they all belong to one attribute.
            request.SpecOptionGroups.Add(sample.SpecificationOptions.Select(option => option.Id).ToList());
        }

        return request;
    }

    /// <summary>
    /// One generated query. AffectedCategoryIds holds the chosen category plus its published
    /// descendants, and Description is filled in only after the sample is kept.
    /// </summary>
    private class ParitySample
    {
        public int CategoryId { get; set; }
        public IList<int> AffectedCategoryIds { get; set; } = new List<int>();
        public IList<SpecificationAttributeOption> SpecificationOptions { get; set; } = new List<SpecificationAttributeOption>();
        public decimal? PriceMin { get; set; }
        public decimal? PriceMax { get; set; }
        public bool ExcludeFeaturedProducts { get; set; }
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// Per-category data cached for one generation run: the subtree ids, sorted distinct prices,
    /// and filterable option and attribute pairs sorted by attribute and then option.
    /// </summary>
    private class ParityCategoryFilters
    {
        public IList<int> CategoryIds { get; set; } = new List<int>();
        public IList<decimal> Prices { get; set; } = new List<decimal>();
        public IList<(int OptionId, int AttributeId)> SpecificationOptions { get; set; } = new List<(int OptionId, int AttributeId)>();
    }
}
