using System.Net;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Helpers;
using MelveVo.Plugin.Search.Elastic.Model.Index;
using MelveVo.Plugin.Search.Elastic.Services.LocalizedEntity;
using Microsoft.VisualBasic;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Search.Elastic.Services.Index;

public partial class ProductDocumentBuilder : IProductDocumentBuilder
{
    #region Utilities

    /// <summary>
    /// Fetches product specification attributes in chunks.
    /// </summary>
    private async Task<List<ProductSpecificationGroup>> GetSpecificationAttributesAsync(int[] productIds)
    {
        var specInfo = new List<ProductSpecificationGroup>();

        foreach (var chunk in productIds.Chunk(SqlChunkSize))
        {
            var chunkList = chunk.ToList();

            var spaRows = await _productSpecificationAttributeRepository.Table
                .Where(psa => chunkList.Contains(psa.ProductId) && (psa.AllowFiltering || psa.ShowOnProductPage))
                .ToListAsync();

            if (!spaRows.Any())
                continue;

            var optionIds = spaRows
                .Where(psa => psa.AttributeTypeId == (int)SpecificationAttributeType.Option && psa.SpecificationAttributeOptionId > 0)
                .Select(psa => psa.SpecificationAttributeOptionId)
                .Distinct()
                .ToList();

            var options = optionIds.Any()
                ? await _specificationAttributeOptionRepository.Table
                    .Where(o => optionIds.Contains(o.Id))
                    .ToDictionaryAsync(o => o.Id)
                : new Dictionary<int, SpecificationAttributeOption>();

            var attrIds = spaRows
                .Select(psa => psa.SpecificationAttributeId)
                .Distinct()
                .ToList();

            var attributes = await _specificationAttributeRepository.Table
                .Where(sa => attrIds.Contains(sa.Id))
                .ToDictionaryAsync(sa => sa.Id);

            var keys = spaRows
                .Where(psa => attributes.ContainsKey(psa.SpecificationAttributeId))
                .Select(psa =>
                {
                    var attribute = attributes[psa.SpecificationAttributeId];
                    var attributeType = (SpecificationAttributeType)psa.AttributeTypeId;

                    options.TryGetValue(psa.SpecificationAttributeOptionId, out var option);

                    var value = attributeType == SpecificationAttributeType.CustomText ? psa.CustomValue :
                        attributeType == SpecificationAttributeType.CustomHtmlText ? WebUtility.HtmlDecode(psa.CustomValue) :
                        option != null ? option.Name : "N/A";

                    return new
                    {
                        SpecificationAttributeOptionId = psa.SpecificationAttributeOptionId,
                        Id = attribute.Id,
                        Key = RouteHelper.ResolveSlug(attribute),
                        DisplayOrder = attribute.DisplayOrder,
                        DisplayOrder2 = psa.DisplayOrder,
                        Value = value
                    };
                })
                .GroupBy(psa => psa.SpecificationAttributeOptionId)
                .Select(gr => gr.OrderBy(s => s.DisplayOrder).ThenBy(s => s.DisplayOrder2).First())
                .OrderBy(_ => _.DisplayOrder).ThenBy(_ => _.DisplayOrder2)
                .ToList();

            var attributeGroups = keys
                .GroupBy(psa => psa.Key)
                .Select(gr => new ProductSpecificationGroup
                {
                    Id = gr.First().Id,
                    Key = gr.Key != null ? gr.Key.ToLower() : string.Empty,
                    Values = gr.Select(_ => new ProductSpecification { Id = _.SpecificationAttributeOptionId, Value = _.Value }).Distinct().ToList()
                });

            specInfo.AddRange(attributeGroups);
        }

        return specInfo;
    }

    /// <summary>
    /// Fetches combination rows in chunks and groups SKUs by parent product.
    /// </summary>
    private async Task<Dictionary<int, ProductCombedSku>> GetCombinationsAsync(int[] productIds)
    {
        var result = new Dictionary<int, ProductCombedSku>();

        foreach (var chunk in productIds.Chunk(SqlChunkSize))
        {
            var chunkList = chunk.ToList();

            var combinations = await _productAttributeCombinationRepository.Table
                .Where(pa => chunkList.Contains(pa.ProductId))
                .Select(pa => new
                {
                    pa.Id,
                    pa.ProductId,
                    pa.Sku,
                    pa.ManufacturerPartNumber,
                    pa.Gtin,
                    pa.StockQuantity,
                    pa.AllowOutOfStockOrders
                })
                .ToListAsync();

            foreach (var grouping in combinations.GroupBy(x => x.ProductId))
                result[grouping.Key] = new ProductCombedSku
                {
                    Sku = grouping.ToDictionary(
                        k => k.Id,
                        v => new Collections.SkuDataCollection
                        {
                            Sku = v.Sku,
                            Mpn = v.ManufacturerPartNumber,
                            Gtin = v.Gtin,
                            StockQuantity = v.StockQuantity,
                            AllowOutOfStockOrders = v.AllowOutOfStockOrders
                        }),
                };
        }

        return result;
    }

    private async Task<Dictionary<int, List<int>>> GetStoreMappingsAsync(int[] productIds)
    {
        var result = new Dictionary<int, List<int>>();

        foreach (var chunk in productIds.Chunk(SqlChunkSize))
        {
            var chunkList = chunk.ToList();
            var productStoreMapping = await _storeMappingRepository.Table
                .Where(s => s.EntityName == IndexedEntityType.Product.ToString() && chunkList.Contains(s.EntityId))
                .Select(s => new { s.EntityId, s.StoreId })
                .ToListAsync();

            foreach (var grouping in productStoreMapping.GroupBy(x => x.EntityId))
                result[grouping.Key] = grouping.Select(_ => _.StoreId).ToList();
        }

        return result;
    }

    private async Task<Dictionary<int, List<int>>> GetCustomerRolesAsync(int[] productIds)
    {
        var result = new Dictionary<int, List<int>>();

        foreach (var chunk in productIds.Chunk(SqlChunkSize))
        {
            var chunkList = chunk.ToList();
            var productCustomerRoles = await _aclRecordRepository.Table
                .Where(s => s.EntityName == IndexedEntityType.Product.ToString() && chunkList.Contains(s.EntityId))
                .Select(s => new { s.EntityId, s.CustomerRoleId })
                .ToListAsync();

            foreach (var grouping in productCustomerRoles.GroupBy(x => x.EntityId))
                result[grouping.Key] = grouping.Select(_ => _.CustomerRoleId).ToList();
        }

        return result;
    }

    private async Task<Dictionary<int, List<ProductWarehouseSummary>>> GetWarehouseInventoryAsync(int[] productIds)
    {
        var result = new Dictionary<int, List<ProductWarehouseSummary>>();

        foreach (var chunk in productIds.Chunk(SqlChunkSize))
        {
            var chunkList = chunk.ToList();
            var warehouseInventory = await _productWarehouseInventoryRepository.Table
                .Where(s => chunkList.Contains(s.ProductId))
                .Select(s => new { s.ProductId, s.StockQuantity, s.ReservedQuantity })
                .ToListAsync();

            foreach (var grouping in warehouseInventory.GroupBy(x => x.ProductId))
                result[grouping.Key] = grouping.Select(s => new ProductWarehouseSummary
                {
                    AvailableStock = s.StockQuantity - s.ReservedQuantity,
                    WarehouseTotalOnHand = s.StockQuantity
                }).ToList();
        }

        return result;
    }

    #endregion
}
