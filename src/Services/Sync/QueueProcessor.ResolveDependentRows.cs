/*
 * Maps each dependent queue row to the set of product ids it affects. Each kind is loaded in bulk
 * through LoadLookupAsync, keyed by entity id, and then copied onto its rows. Category rows cover
 * the category and all of its non-deleted descendants. Manufacturer and tag rows go through their
 * mapping tables, excluding deleted products. Specification attribute rows are first expanded to
 * their options, and one query then finds the products for both option rows and attribute rows.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using Nop.Core.Domain.Catalog;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class QueueProcessor : IQueueProcessor
{
    async Task<Dictionary<int, HashSet<int>>> ResolveDependentRowsAsync(IList<ElasticQueueItem> rows, SyncContext context, CancellationToken cancellationToken)
    {
        List<ElasticQueueItem> RowsOfKind(QueueItemKind kind) => rows.Where(row => row.Kind == (int)kind).ToList();

        // Every row starts with an empty set, so callers can index any row id. A row whose kind no
        // branch handles stays empty, and ProcessDependentRowsAsync counts it as unresolved.
        var result = rows.ToDictionary(row => row.Id, _ => new HashSet<int>());

        var categoryRows = RowsOfKind(QueueItemKind.Category);

        if (categoryRows.Any())
        {
            // The whole non-deleted category tree is loaded once as id/parent pairs. Descendants
            // are then walked in memory rather than with one query per level.
            var allCategories = await _categoryRepository.Table
                .Where(category => !category.Deleted)
                .Select(category => new { category.Id, category.ParentCategoryId })
                .ToListAsync();

            // A lookup yields an empty sequence for a parent with no children, so leaf categories
            // need no special case.
            var childrenByParent = allCategories.ToLookup(category => category.ParentCategoryId, category => category.Id);

            var childrenByCategory = categoryRows.ToDictionary(row => row.Id, row =>
            {
                // Breadth-first walk starting from the row's own category. Add returns false for
                // an id already seen, so a cycle in the parent links cannot loop forever. Example:
                // category 1 with children 2 and 3, and 3 with child 4, yields {1,2,3,4}.
                var categoryIds = new HashSet<int> { row.EntityId };
                var pending = new Queue<int>(categoryIds);

                while (pending.Count > 0)
                {
                    foreach (var childId in childrenByParent[pending.Dequeue()])
                    {
                        if (categoryIds.Add(childId))
                            pending.Enqueue(childId);
                    }
                }

                return categoryIds;
            });

            // A single lookup covers the union of every row's categories. Each row then unions the
            // products of its own categories.
            var productsByCategory = await LoadLookupAsync(childrenByCategory.Values.SelectMany(ids => ids),
                async categoryIds => await (from map in _productCategoryRepository.Table
                                            join product in _productRepository.Table on map.ProductId equals product.Id
                                            where categoryIds.Contains(map.CategoryId) && !product.Deleted
                                            select new KeyValuePair<int, int>(map.CategoryId, map.ProductId))
                    .ToListAsync());

            foreach (var categoryRow in categoryRows)
            {
                foreach (var childCategoryId in childrenByCategory[categoryRow.Id])
                {
                    result[categoryRow.Id].UnionWith(productsByCategory[childCategoryId]);
                }
            }
        }

        var manufacturerRows = RowsOfKind(QueueItemKind.Manufacturer);

        if (manufacturerRows.Any())
        {
            // Manufacturer rows, and tag rows below, follow the same pattern with a direct mapping
            // table joined to products.
            var productsByManufacturer = await LoadLookupAsync(manufacturerRows.Select(row => row.EntityId),
                async manufacturerIds => await (from map in _productManufacturerRepository.Table
                                                join product in _productRepository.Table on map.ProductId equals product.Id
                                                where manufacturerIds.Contains(map.ManufacturerId) && !product.Deleted
                                                select new KeyValuePair<int, int>(map.ManufacturerId, map.ProductId))
                    .ToListAsync());

            foreach (var manufacturerRow in manufacturerRows)
                result[manufacturerRow.Id].UnionWith(productsByManufacturer[manufacturerRow.EntityId]);
        }

        var productTagRows = RowsOfKind(QueueItemKind.ProductTag);

        if (productTagRows.Any())
        {
            var productsByTag = await LoadLookupAsync(productTagRows.Select(row => row.EntityId),
                async productTagIds => await (from map in _productTagMappingRepository.Table
                                              join product in _productRepository.Table on map.ProductId equals product.Id
                                              where productTagIds.Contains(map.ProductTagId) && !product.Deleted
                                              select new KeyValuePair<int, int>(map.ProductTagId, map.ProductId))
                    .ToListAsync());

            foreach (var tagRow in productTagRows)
                result[tagRow.Id].UnionWith(productsByTag[tagRow.EntityId]);

        }

        var specificationOptionRows = RowsOfKind(QueueItemKind.SpecificationAttributeOption);
        var specificationAttributeRows = RowsOfKind(QueueItemKind.SpecificationAttribute);

        if (specificationOptionRows.Any() || specificationAttributeRows.Any())
        {
            // Attribute rows are expanded to their option ids first. That way one product query
            // serves both option rows and attribute rows.
            var optionsByAttribute = await LoadLookupAsync(specificationAttributeRows.Select(row => row.EntityId),
                async attributeIds => await _specificationAttributeOptionRepository.Table
                    .Where(option => attributeIds.Contains(option.SpecificationAttributeId))
                    .Select(option => new KeyValuePair<int, int>(option.SpecificationAttributeId, option.Id))
                    .ToListAsync());

            var productsByOption = await LoadLookupAsync(
                specificationOptionRows.Select(row => row.EntityId)
                    .Concat(specificationAttributeRows.SelectMany(row => optionsByAttribute[row.EntityId])),
                async optionIds => await _productSpecificationAttributeRepository.Table
                    .Where(map => map.AttributeTypeId == (int)SpecificationAttributeType.Option
                        && optionIds.Contains(map.SpecificationAttributeOptionId))
                    .Select(map => new KeyValuePair<int, int>(map.SpecificationAttributeOptionId, map.ProductId))
                    .ToListAsync());

            foreach (var optionRow in specificationOptionRows)
                result[optionRow.Id].UnionWith(productsByOption[optionRow.EntityId]);

            foreach (var attributeRow in specificationAttributeRows)
            {
                // An attribute row collects the products of every option of that attribute. For
                // example, options mapped to {5} and {5,6} give {5,6}.
                foreach (var optionId in optionsByAttribute[attributeRow.EntityId])
                {
                    result[attributeRow.Id].UnionWith(productsByOption[optionId]);
                }
            }

        }

        return result;
    }
}
