/*
 * Pages through published products with SQL queries instead of the search index, applying the same
 * catalog filters and a chosen sort order. SearchProductsAsync clamps the paging arguments and
 * removes zero and duplicate ids from the category and manufacturer lists. It then has
 * BuildPublishedProductsQueryAsync compose one IQueryable from store mapping, ACL, availability,
 * price, category, manufacturer, tag and specification filters. ApplySortingAsync picks an
 * ordering from sortId, and only ToPagedListAsync runs the query against the database. The cleaned
 * id lists and the excludeFeaturedProducts flag are passed to both steps, so the fallback sort
 * reads the same mapping rows the filter used.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Sorting;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Services.Stores;

#endregion

namespace MelveVo.Plugin.Search.Elastic.Services.Catalog;

public partial class SqlSortExecutor : ISqlSortExecutor
{
    #region Fields

    /// <summary>
    /// Matched against LocaleKey, so only localized rows for the Name property are picked up.
    /// </summary>
    private const string nameLocaleKey = "Name";
    /// <summary>
    /// Weight of the prior in the rating average, used whenever the RatingPrior setting is zero or
    /// negative.
    /// </summary>
    private const decimal defaultRatingPrior = 0.01m;

    private readonly ElasticSearchSettings _elasticSearchSettings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IAclService _aclService;
    private readonly ILanguageService _languageService;
    private readonly IRepository<ElasticProductStats> _productStatsRepository;
    private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;
    private readonly IRepository<Manufacturer> _manufacturerRepository;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<ProductCategory> _productCategoryRepository;
    private readonly IRepository<ProductManufacturer> _productManufacturerRepository;
    private readonly IRepository<ProductProductTagMapping> _productTagMappingRepository;
    private readonly IRepository<ProductSpecificationAttribute> _productSpecificationAttributeRepository;
    private readonly IStatsService _statsService;
    private readonly IStoreMappingService _storeMappingService;
    private readonly IStoreService _storeService;
    private readonly IWorkContext _workContext;

    #endregion

    #region Ctor

    public SqlSortExecutor(ElasticSearchSettings elasticSearchSettings,
        ZENDATRALogger zendatraLogger,
        IAclService aclService,
        ILanguageService languageService,
        IRepository<ElasticProductStats> productStatsRepository,
        IRepository<LocalizedProperty> localizedPropertyRepository,
        IRepository<Manufacturer> manufacturerRepository,
        IRepository<Product> productRepository,
        IRepository<ProductCategory> productCategoryRepository,
        IRepository<ProductManufacturer> productManufacturerRepository,
        IRepository<ProductProductTagMapping> productTagMappingRepository,
        IRepository<ProductSpecificationAttribute> productSpecificationAttributeRepository,
        IStatsService statsService,
        IStoreMappingService storeMappingService,
        IStoreService storeService,
        IWorkContext workContext)
    {
        _elasticSearchSettings = elasticSearchSettings;
        _zendatraLogger = zendatraLogger;
        _aclService = aclService;
        _languageService = languageService;
        _productStatsRepository = productStatsRepository;
        _localizedPropertyRepository = localizedPropertyRepository;
        _manufacturerRepository = manufacturerRepository;
        _productRepository = productRepository;
        _productCategoryRepository = productCategoryRepository;
        _productManufacturerRepository = productManufacturerRepository;
        _productTagMappingRepository = productTagMappingRepository;
        _productSpecificationAttributeRepository = productSpecificationAttributeRepository;
        _statsService = statsService;
        _storeMappingService = storeMappingService;
        _storeService = storeService;
        _workContext = workContext;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Null becomes an empty list, and zero ids and duplicates are dropped. For example, [3, 0, 3,
    /// 5] becomes [3, 5], so a caller sending a single zero gets no filter instead of an impossible
    /// one.
    /// </summary>
    private static List<int> SanitizeIdList(IList<int>? ids)
    {
        return ids?.Where(id => id != 0).Distinct().ToList() ?? [];
    }

    private async Task<IQueryable<Product>> BuildPublishedProductsQueryAsync(
        List<int> categoryIds,
        List<int> manufacturerIds,
        int storeId,
        int vendorId,
        ProductType? productType,
        bool visibleIndividuallyOnly,
        bool excludeFeaturedProducts,
        decimal? priceMin,
        decimal? priceMax,
        int productTagId,
        IList<SpecificationAttributeOption>? filteredSpecOptions)
    {
        // Taken once, so both ends of the availability window are compared with the same instant.
        var nowUtc = DateTime.UtcNow;

        // Only published, non-deleted products are candidates; store mapping and the current
        // customer's ACL narrow them next.
        var products = _productRepository.Table.Where(p => p.Published && !p.Deleted);
        products = await _storeMappingService.ApplyStoreMapping(products, storeId);
        var customer = await _workContext.GetCurrentCustomerAsync();
        products = await _aclService.ApplyAcl(products, customer);

        if (visibleIndividuallyOnly)
            products = products.Where(p => p.VisibleIndividually);

        if (vendorId != 0)
            products = products.Where(p => p.VendorId == vendorId);

        if (productType != null)
        {
            // Converted to an int outside the expression, so the query compares the stored type id
            // with a plain value.
            var productTypeId = (int)productType;
            products = products.Where(p => p.ProductTypeId == productTypeId);
        }

        // A null start or end date leaves that side of the window open, and both bounds are
        // inclusive.
        products = products.Where(p =>
            (p.AvailableStartDateTimeUtc == null || p.AvailableStartDateTimeUtc <= nowUtc) &&
            (p.AvailableEndDateTimeUtc == null || p.AvailableEndDateTimeUtc >= nowUtc));

        if (priceMin.HasValue)
        {
            // Copied to a local so the expression holds a plain decimal; both price bounds are
            // inclusive.
            var min = priceMin.Value;
            products = products.Where(p => p.Price >= min);
        }

        if (priceMax.HasValue)
        {
            var max = priceMax.Value;
            products = products.Where(p => p.Price <= max);
        }

        // A product passes if it is mapped to any listed category. With excludeFeaturedProducts,
        // featured mappings are ignored, so a product featured in one category can still pass
        // through another.
        if (categoryIds.Any())
        {
            var productCategories = GetProductCategoriesQuery(categoryIds, excludeFeaturedProducts);

            products = products.Where(p =>
                productCategories.Any(product => product.ProductId == p.Id));
        }

        if (manufacturerIds.Any())
        {
            var productManufacturers = GetProductManufacturersQuery(manufacturerIds, excludeFeaturedProducts);

            products = products.Where(p =>
                productManufacturers.Any(product => product.ProductId == p.Id));
        }

        // Zero or a negative tag id means no tag filter.
        if (productTagId > 0)
        {
            var productTags = _productTagMappingRepository.Table.Where(ptm => ptm.ProductTagId == productTagId);

            products = products.Where(p => productTags.Any(ptm => ptm.ProductId == p.Id));
        }

        // Options are grouped by attribute: any option within one attribute is enough, but every
        // attribute group must match. With options red and blue of one attribute and large of
        // another, a product needs red or blue, and also large. Null options are skipped, and only
        // mappings that allow filtering count.
        if (filteredSpecOptions?.Count > 0)
        {
            var specOptionGroups = filteredSpecOptions
                .Where(option => option != null)
                .GroupBy(option => option.SpecificationAttributeId);

            foreach (var specOptionGroup in specOptionGroups)
            {
                var optionIds = specOptionGroup.Select(option => option.Id).Distinct().ToList();
                var productSpecifications = _productSpecificationAttributeRepository.Table
                    .Where(psa => psa.AllowFiltering && optionIds.Contains(psa.SpecificationAttributeOptionId));

                products = products.Where(p =>
                    productSpecifications.Any(psa => psa.ProductId == p.Id));
            }
        }

        return products;
    }

    /// <summary>
    /// Shared by the category filter and the fallback sort, so both see the same mapping rows once
    /// featured ones are excluded.
    /// </summary>
    private IQueryable<ProductCategory> GetProductCategoriesQuery(IList<int> categoryIds, bool excludeFeaturedProducts)
    {
        var productCategories = _productCategoryRepository.Table
            .Where(pc => categoryIds.Contains(pc.CategoryId));

        if (excludeFeaturedProducts)
        {
            productCategories = productCategories
                .Where(pc => !pc.IsFeaturedProduct);
        }

        return productCategories;
    }

    private IQueryable<ProductManufacturer> GetProductManufacturersQuery(IList<int> manufacturerIds, bool excludeFeaturedProducts)
    {
        var productManufacturers = _productManufacturerRepository.Table
            .Where(pm => manufacturerIds.Contains(pm.ManufacturerId));

        if (excludeFeaturedProducts)
        {
            productManufacturers = productManufacturers
                .Where(pm => !pm.IsFeaturedProduct);
        }

        return productManufacturers;
    }

    /// <summary>
    /// Ranks by a damped average (priorSum + rating sum) / (priorWeight + review count). With the
    /// default weight 0.01 and a mean of 4, priorSum is 0.04. A product with no reviews scores 0.04
    /// / 0.01 = 4, the mean. A product with two reviews summing 9 scores 9.04 / 2.01 ≈ 4.50.
    /// Products with fewer than RatingMinReviews reviews get key 1 in the first ordering, so they
    /// come after every product that has enough. Ties fall to more reviews, then to the lower id.
    /// </summary>
    private async Task<IQueryable<Product>> ApplyRatingSortingAsync(IQueryable<Product> query)
    {
        var priorWeight = _elasticSearchSettings.RatingPrior > 0m
            ? _elasticSearchSettings.RatingPrior
            : defaultRatingPrior;
        var priorSum = priorWeight * await _statsService.GetRatingMeanAsync();
        var minReviews = _elasticSearchSettings.RatingMinReviews;

        return query
            .OrderBy(product => product.ApprovedTotalReviews < minReviews ? 1 : 0)
            .ThenByDescending(product =>
                (priorSum + product.ApprovedRatingSum) /
                (priorWeight + product.ApprovedTotalReviews))
            .ThenByDescending(product => product.ApprovedTotalReviews)
            .ThenBy(product => product.Id);
    }

    /// <summary>
    /// Most approved reviews first, then the higher rating sum. The id keeps the order total, so
    /// pages do not overlap.
    /// </summary>
    private static IQueryable<Product> ApplyReviewCountSorting(IQueryable<Product> query)
    {
        return query
            .OrderByDescending(p => p.ApprovedTotalReviews)
            .ThenByDescending(p => p.ApprovedRatingSum)
            .ThenBy(p => p.Id);
    }

    /// <summary>
    /// Finds non-empty localized Name values for one entity group and language. When
    /// useLocalizedNames is false, the same query type is returned with a condition that matches no
    /// rows.
    /// </summary>
    private IQueryable<LocalizedProperty> GetLocalizedNamesQuery(string localeKeyGroup, int languageId, bool useLocalizedNames)
    {
        var localizedNames = _localizedPropertyRepository.Table
            .Where(lp => lp.LanguageId == languageId &&
                lp.LocaleKeyGroup == localeKeyGroup &&
                lp.LocaleKey == nameLocaleKey &&
                lp.LocaleValue != "");

        if (!useLocalizedNames)
            localizedNames = localizedNames.Where(lp => false);

        return localizedNames;
    }

    /// <summary>
    /// Category filters take precedence over manufacturer filters. Each product is keyed by the
    /// smallest DisplayOrder among its matching mappings, so a product at positions 5 and 2 sorts
    /// at 2. Min is taken over int? so an empty set yields null instead of failing. Ties fall to
    /// the product name, then the id. With neither list, the product's own DisplayOrder and then
    /// its id are used.
    /// </summary>
    private IQueryable<Product> ApplyFallbackSorting(IQueryable<Product> query, IList<int> categoryIds, IList<int> manufacturerIds, bool excludeFeaturedProducts)
    {
        if (categoryIds.Any())
        {
            var productCategories = GetProductCategoriesQuery(categoryIds, excludeFeaturedProducts);

            return query
                .OrderBy(product => productCategories
                    .Where(pc => pc.ProductId == product.Id)
                    .Min(pc => (int?)pc.DisplayOrder))
                .ThenBy(product => product.Name)
                .ThenBy(product => product.Id);
        }

        if (manufacturerIds.Any())
        {
            var productManufacturers = GetProductManufacturersQuery(manufacturerIds, excludeFeaturedProducts);

            return query
                .OrderBy(product => productManufacturers
                    .Where(pm => pm.ProductId == product.Id)
                    .Min(pm => (int?)pm.DisplayOrder))
                .ThenBy(product => product.Name)
                .ThenBy(product => product.Id);
        }

        return query
            .OrderBy(product => product.DisplayOrder)
            .ThenBy(product => product.Id);
    }

    private async Task<IQueryable<Product>> ApplySortingAsync(IQueryable<Product> query, int sortId, int storeId, int languageId,
        IList<int> categoryIds, IList<int> manufacturerIds, bool excludeFeaturedProducts)
    {
        // The standard name, price and creation-date sorts go to the platform's
        // ProductExtensions.OrderBy with the working language; the languageId argument is not used
        // for them. Any id not listed here, including position, takes the fallback ordering.
        switch (sortId)
        {
            case (int)ProductSortingEnum.NameAsc:
            case (int)ProductSortingEnum.NameDesc:
            case (int)ProductSortingEnum.PriceAsc:
            case (int)ProductSortingEnum.PriceDesc:
            case (int)ProductSortingEnum.CreatedOn:
                var workingLanguage = await _workContext.GetWorkingLanguageAsync();
                return Nop.Services.Catalog.ProductExtensions.OrderBy(query, _localizedPropertyRepository, workingLanguage, (ProductSortingEnum)sortId);
            case ZendatraSortIds.BestSellers:
                return await ApplyStoreStatsSortingAsync(query, storeId);
            case ZendatraSortIds.TopRated:
                return await ApplyRatingSortingAsync(query);
            case ZendatraSortIds.MostRated:
                return ApplyReviewCountSorting(query);
            case ZendatraSortIds.BrandAsc:
            case ZendatraSortIds.BrandDesc:
                // Brand sorting uses the requested language when it is positive, and otherwise the
                // current working language.
                var sortLanguageId = languageId > 0
                    ? languageId
                    : (await _workContext.GetWorkingLanguageAsync()).Id;
                return await ApplyManufacturerNameSortingAsync(query, sortLanguageId, sortId == ZendatraSortIds.BrandDesc);
            default:
                return ApplyFallbackSorting(query, categoryIds, manufacturerIds, excludeFeaturedProducts);
        }
    }

    #endregion

    #region Methods

    public virtual async Task<IPagedList<Product>> SearchProductsAsync(int pageIndex, int pageSize,
        IList<int> categoryIds, IList<int> manufacturerIds, int storeId, int vendorId,
        ProductType? productType, bool visibleIndividuallyOnly, bool excludeFeaturedProducts,
        decimal? priceMin, decimal? priceMax, int productTagId, int languageId,
        IList<SpecificationAttributeOption> filteredSpecOptions, int sortId)
    {
        // An int.MaxValue request is lowered by one before paging, as a guard on the page
        // arithmetic done for very large page sizes.
        if (pageSize == int.MaxValue)
            pageSize = int.MaxValue - 1;

        // A negative page index becomes 0 and a page size below 1 becomes 1, so paging always has
        // a valid window.
        pageIndex = Math.Max(pageIndex, 0);
        pageSize = Math.Max(pageSize, 1);

        // The cleaned lists are used for filtering, sorting and logging alike, so all three see
        // the same ids.
        var categoryIdList = SanitizeIdList(categoryIds);
        var manufacturerIdList = SanitizeIdList(manufacturerIds);
        var products = await BuildPublishedProductsQueryAsync(
            categoryIdList,
            manufacturerIdList,
            storeId,
            vendorId,
            productType,
            visibleIndividuallyOnly,
            excludeFeaturedProducts,
            priceMin,
            priceMax,
            productTagId,
            filteredSpecOptions);

        products = await ApplySortingAsync(products, sortId, storeId, languageId, categoryIdList, manufacturerIdList, excludeFeaturedProducts);

        // The query runs here, once, for both the page rows and the total count.
        var productsPage = await products.ToPagedListAsync(pageIndex, pageSize);

        // When the debug setting is on, the filters, the page and both counts are logged after the
        // query has run.
        if (_elasticSearchSettings.showDebugInfo)
        {
            await _zendatraLogger.LogMessageAsync(
                $"SqlSortExecutor.SearchProductsAsync sortId={sortId}, categoryIds=[{string.Join(",", categoryIdList)}], manufacturerIds=[{string.Join(",", manufacturerIdList)}], vendorId={vendorId}, productTagId={productTagId}, storeId={storeId}, pageIndex={pageIndex}, resultCount={productsPage.Count}, totalCount={productsPage.TotalCount}");
        }

        return productsPage;
    }

    #endregion
}
