// Stand-in for nopCommerce: written from how the plug-in calls it. The catalogue search is a
// real SQL search over the host's tables; keywords go to the active search provider first.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Logging;
using Nop.Services.Security;
using Nop.Services.Stores;

namespace Nop.Services.Catalog;

public class ProductService : IProductService
{
    private readonly CatalogSettings _catalogSettings;
    private readonly IAclService _aclService;
    private readonly ILogger _logger;
    private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<ProductCategory> _productCategoryRepository;
    private readonly IRepository<ProductManufacturer> _productManufacturerRepository;
    private readonly IRepository<ProductProductTagMapping> _productTagMappingRepository;
    private readonly IRepository<ProductSpecificationAttribute> _productSpecificationAttributeRepository;
    private readonly IRepository<ProductTag> _productTagRepository;
    private readonly IServiceProvider _serviceProvider;
    private readonly IStoreMappingService _storeMappingService;
    private readonly IWorkContext _workContext;

    public ProductService(CatalogSettings catalogSettings,
        IAclService aclService,
        ILogger logger,
        IRepository<LocalizedProperty> localizedPropertyRepository,
        IRepository<Product> productRepository,
        IRepository<ProductCategory> productCategoryRepository,
        IRepository<ProductManufacturer> productManufacturerRepository,
        IRepository<ProductProductTagMapping> productTagMappingRepository,
        IRepository<ProductSpecificationAttribute> productSpecificationAttributeRepository,
        IRepository<ProductTag> productTagRepository,
        IServiceProvider serviceProvider,
        IStoreMappingService storeMappingService,
        IWorkContext workContext)
    {
        _catalogSettings = catalogSettings;
        _aclService = aclService;
        _logger = logger;
        _localizedPropertyRepository = localizedPropertyRepository;
        _productRepository = productRepository;
        _productCategoryRepository = productCategoryRepository;
        _productManufacturerRepository = productManufacturerRepository;
        _productTagMappingRepository = productTagMappingRepository;
        _productSpecificationAttributeRepository = productSpecificationAttributeRepository;
        _productTagRepository = productTagRepository;
        _serviceProvider = serviceProvider;
        _storeMappingService = storeMappingService;
        _workContext = workContext;
    }

    public async Task<IList<Product>> GetProductsByIdsAsync(int[] productIds)
    {
        var ids = (productIds ?? []).Distinct().ToList();
        var products = (await _productRepository.Table.Where(p => ids.Contains(p.Id)).ToListAsync()).ToDictionary(p => p.Id);

        return ids.Where(products.ContainsKey).Select(id => products[id]).ToList();
    }

    public async Task<IPagedList<Product>> SearchProductsAsync(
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
        var products = _productRepository.Table.Where(p => !p.Deleted);

        if (overridePublished.HasValue)
            products = products.Where(p => p.Published == overridePublished.Value);
        else if (!showHidden)
            products = products.Where(p => p.Published);

        if (!showHidden)
        {
            var nowUtc = DateTime.UtcNow;
            products = products.Where(p =>
                (p.AvailableStartDateTimeUtc == null || p.AvailableStartDateTimeUtc <= nowUtc) &&
                (p.AvailableEndDateTimeUtc == null || p.AvailableEndDateTimeUtc >= nowUtc));

            if (!_catalogSettings.IgnoreAcl)
                products = await _aclService.ApplyAcl(products, await _workContext.GetCurrentCustomerAsync());
        }

        if (storeId > 0 && !_catalogSettings.IgnoreStoreLimitations)
            products = await _storeMappingService.ApplyStoreMapping(products, storeId);

        if (visibleIndividuallyOnly)
            products = products.Where(p => p.VisibleIndividually);

        if (productType.HasValue)
        {
            var productTypeId = (int)productType.Value;
            products = products.Where(p => p.ProductTypeId == productTypeId);
        }

        if (vendorId > 0)
            products = products.Where(p => p.VendorId == vendorId);

        // Only the product's own warehouse is compared here; nopCommerce also finds stock-managed
        // products kept in several warehouses through their warehouse inventory records.
        if (warehouseId > 0)
            products = products.Where(p => p.WarehouseId == warehouseId);

        if (priceMin.HasValue)
            products = products.Where(p => p.Price >= priceMin.Value);

        if (priceMax.HasValue)
            products = products.Where(p => p.Price <= priceMax.Value);

        var categoryIdList = categoryIds?.Where(id => id > 0).Distinct().ToList() ?? [];
        var productCategories = _productCategoryRepository.Table
            .Where(pc => categoryIdList.Contains(pc.CategoryId) && (!excludeFeaturedProducts || !pc.IsFeaturedProduct));
        if (categoryIdList.Count > 0)
            products = products.Where(p => productCategories.Any(pc => pc.ProductId == p.Id));

        var manufacturerIdList = manufacturerIds?.Where(id => id > 0).Distinct().ToList() ?? [];
        var productManufacturers = _productManufacturerRepository.Table
            .Where(pm => manufacturerIdList.Contains(pm.ManufacturerId) && (!excludeFeaturedProducts || !pm.IsFeaturedProduct));
        if (manufacturerIdList.Count > 0)
            products = products.Where(p => productManufacturers.Any(pm => pm.ProductId == p.Id));

        if (productTagId > 0)
            products = products.Where(p => _productTagMappingRepository.Table.Any(ptm => ptm.ProductTagId == productTagId && ptm.ProductId == p.Id));

        // Options of one attribute are alternatives; every attribute must match.
        foreach (var group in (filteredSpecOptions ?? []).Where(option => option != null).GroupBy(option => option.SpecificationAttributeId))
        {
            var optionIds = group.Select(option => option.Id).ToList();
            products = products.Where(p => _productSpecificationAttributeRepository.Table
                .Any(psa => psa.ProductId == p.Id && psa.AllowFiltering && optionIds.Contains(psa.SpecificationAttributeOptionId)));
        }

        if (!string.IsNullOrWhiteSpace(keywords))
            products = await FilterByKeywordsAsync(products, keywords.Trim(), languageId, searchDescriptions, searchManufacturerPartNumber, searchSku, searchProductTags);

        if (orderBy == ProductSortingEnum.Position && categoryIdList.Count > 0)
            products = products.OrderBy(p => productCategories.Where(pc => pc.ProductId == p.Id).Min(pc => pc.DisplayOrder)).ThenBy(p => p.Id);
        else if (orderBy == ProductSortingEnum.Position && manufacturerIdList.Count > 0)
            products = products.OrderBy(p => productManufacturers.Where(pm => pm.ProductId == p.Id).Min(pm => pm.DisplayOrder)).ThenBy(p => p.Id);
        else
            products = ProductExtensions.OrderBy(products, _localizedPropertyRepository, new Language { Id = languageId }, orderBy);

        return await products.ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Keeps the products the active search provider finds for the keywords; without a provider,
    /// or when it fails, the products whose name (or localized name), SKU, part number, tags or
    /// descriptions contain them.
    /// </summary>
    private async Task<IQueryable<Product>> FilterByKeywordsAsync(IQueryable<Product> products, string keywords, int languageId,
        bool searchDescriptions, bool searchManufacturerPartNumber, bool searchSku, bool searchProductTags)
    {
        var providerName = _catalogSettings.ActiveSearchProviderSystemName;
        // The system name only decides whether to look: this stub takes whatever ISearchProvider
        // the container resolves, while nopCommerce loads the plug-in whose system name matches,
        // for the current customer and store.
        var provider = string.IsNullOrEmpty(providerName) ? null : _serviceProvider.GetService<ISearchProvider>();
        if (provider != null)
        {
            try
            {
                var ids = await provider.SearchProductsAsync(keywords, languageId > 0);
                return products.Where(p => ids.Contains(p.Id));
            }
            catch (Exception exception)
            {
                await _logger.ErrorAsync($"Search provider {providerName} failed; searching the catalogue instead.", exception);
            }
        }

        var pattern = keywords.ToLower();
        var localizedNames = _localizedPropertyRepository.Table.Where(lp => lp.LanguageId == languageId &&
            lp.LocaleKeyGroup == nameof(Product) && lp.LocaleKey == nameof(Product.Name) && lp.LocaleValue.ToLower().Contains(pattern));
        var tags = _productTagMappingRepository.Table
            .Join(_productTagRepository.Table, ptm => ptm.ProductTagId, tag => tag.Id, (ptm, tag) => new { ptm.ProductId, tag.Name })
            .Where(tag => tag.Name.ToLower().Contains(pattern));

        return products.Where(p => p.Name.ToLower().Contains(pattern)
            || localizedNames.Any(lp => lp.EntityId == p.Id)
            || (searchDescriptions && (p.ShortDescription.ToLower().Contains(pattern) || p.FullDescription.ToLower().Contains(pattern)))
            || (searchSku && p.Sku.ToLower() == pattern)
            || (searchManufacturerPartNumber && p.ManufacturerPartNumber.ToLower() == pattern)
            || (searchProductTags && tags.Any(tag => tag.ProductId == p.Id)));
    }
}
