/*
 * Implements the product service by handing each call unchanged to a wrapped instance, so a
 * subclass overrides only the members whose behaviour it changes and inherits forwarding for the
 * rest. The wrapped service is fixed at construction and exposed through Inner. Both shown members
 * are virtual and return the inner task directly, without awaiting it.
 */
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Search.Elastic.Services.Catalog;

/// <summary>
/// A product service that forwards every member to the service it wraps; a decorator overrides
/// the members it changes.
/// </summary>
public abstract class ProductServiceDecoratorBase : IProductService
{
    /// <summary>
    /// Assigned once in the constructor and read-only afterwards; derived classes use it directly
    /// to delegate.
    /// </summary>
    protected readonly IProductService _inner;

    /// <summary>
    /// The argument is stored as given, so a null inner service fails only when a forwarded member
    /// is first called, with a NullReferenceException.
    /// </summary>
    protected ProductServiceDecoratorBase(IProductService inner)
    {
        _inner = inner;
    }

    /// <summary>The wrapped product service.</summary>
    public IProductService Inner => _inner;

    public virtual Task<IList<Product>> GetProductsByIdsAsync(int[] productIds)
    {
        return _inner.GetProductsByIdsAsync(productIds);
    }

    /// <summary>
    /// The defaults declared here apply only to callers of this signature; all 23 values are passed
    /// to the inner call positionally, in the interface's order, so the inner service's own
    /// defaults never take effect.
    /// </summary>
    public virtual Task<IPagedList<Product>> SearchProductsAsync(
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
        return _inner.SearchProductsAsync(pageIndex, pageSize, categoryIds, manufacturerIds, storeId, vendorId, warehouseId,
            productType, visibleIndividuallyOnly, excludeFeaturedProducts, priceMin, priceMax, productTagId, keywords,
            searchDescriptions, searchManufacturerPartNumber, searchSku, searchProductTags, languageId, filteredSpecOptions,
            orderBy, showHidden, overridePublished);
    }
}
