/*
 * Declares a product search that returns one page of products. It filters by categories,
 * manufacturers, store, vendor, type, price range, tag and specification options, and orders by a
 * sort id.
 */
using Nop.Core;
using Nop.Core.Domain.Catalog;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Search.Elastic.Services.Catalog;

public interface ISqlSortExecutor
{
    Task<IPagedList<Product>> SearchProductsAsync(
        int pageIndex, int pageSize,
        IList<int> categoryIds, IList<int> manufacturerIds,
        int storeId, int vendorId,
        ProductType? productType, bool visibleIndividuallyOnly, bool excludeFeaturedProducts,
        decimal? priceMin, decimal? priceMax, int productTagId, int languageId,
        IList<SpecificationAttributeOption> filteredSpecOptions, int sortId);
}
