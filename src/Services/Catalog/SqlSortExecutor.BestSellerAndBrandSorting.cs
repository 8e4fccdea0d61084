/*
 * Adds two ordering steps to a product query, best seller score and manufacturer name. Both are
 * built as expressions over repository tables and composed into the returned IQueryable, so
 * nothing is evaluated here. Best-seller ordering reads the statistics rows of a single store id.
 * Manufacturer ordering joins product–manufacturer links to non-deleted manufacturers and prefers
 * a localized name when more than one language exists. Each ordering ends with product Id, so
 * equal keys still give a fixed order across pages.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Search.Elastic.Services.Catalog;

public partial class SqlSortExecutor
{
    /// <summary>
    /// Best sellers first, by the best-seller score of the store's statistics (store 0 unless
    /// per-store statistics are kept); products without statistics last.
    /// </summary>
    private async Task<IQueryable<Product>> ApplyStoreStatsSortingAsync(IQueryable<Product> query, int storeId)
    {
        // Per-store rows are read only when a store is given, the setting is on and more than one
        // store exists; for example, storeId 3 in a single-store install reads the store 0 rows.
        var statsStoreId = storeId > 0 && _elasticSearchSettings.PerStoreStats &&
                           (await _storeService.GetAllStoresAsync()).Count > 1
            ? storeId
            : 0;
        var stats = _productStatsRepository.Table.Where(row => row.StoreId == statsStoreId);

        // The nullable Max yields null for a product with no statistics row, and ?? turns that
        // into -1, so such products sort after any non-negative score; Id then breaks ties.
        return query
            .OrderByDescending(product => stats
                .Where(row => row.ProductId == product.Id)
                .Max(row => (decimal?)row.BestSellerScore) ?? -1m)
            .ThenBy(product => product.Id);
    }

    /// <summary>
    /// By the (localized) name of the product's manufacturer; products without one last.
    /// </summary>
    private async Task<IQueryable<Product>> ApplyManufacturerNameSortingAsync(IQueryable<Product> query, int languageId, bool descending)
    {
        // With only one language the flag is false, and the manufacturer's own Name is then used
        // through the ?? fallback below.
        var useLocalizedNames = (await _languageService.GetAllLanguagesAsync()).Count > 1;
        var localizedNames = GetLocalizedNamesQuery(nameof(Manufacturer), languageId, useLocalizedNames);
        var names = from productManufacturer in _productManufacturerRepository.Table
                    join manufacturer in _manufacturerRepository.Table
                        on productManufacturer.ManufacturerId equals manufacturer.Id
                    where !manufacturer.Deleted
                    select new
                    {
                        productManufacturer.ProductId,
                        Name = localizedNames
                            .Where(lp => lp.EntityId == manufacturer.Id)
                            .Select(lp => lp.LocaleValue)
                            .FirstOrDefault() ?? manufacturer.Name
                    };

        // The first key puts products linked to at least one non-deleted manufacturer (0) ahead of
        // unlinked ones (1) in both directions, so descending order never brings unlinked products
        // to the top.
        var ordered = query.OrderBy(product => names.Any(name => name.ProductId == product.Id) ? 0 : 1);
        // A product with several manufacturers is keyed by its largest name when descending and by
        // its smallest when ascending, so it sorts by the name that comes first in the chosen
        // direction.
        ordered = descending
            ? ordered.ThenByDescending(product => names.Where(name => name.ProductId == product.Id).Max(name => name.Name))
            : ordered.ThenBy(product => names.Where(name => name.ProductId == product.Id).Min(name => name.Name));

        // Product name and then Id break ties between products with equal manufacturer names.
        return ordered.ThenBy(product => product.Name).ThenBy(product => product.Id);
    }
}
