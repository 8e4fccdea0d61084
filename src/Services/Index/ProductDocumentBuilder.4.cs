using MelveVo.Plugin.Search.Elastic.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Media;

namespace MelveVo.Plugin.Search.Elastic.Services.Index;

public partial class ProductDocumentBuilder(
    IServiceProvider serviceProvider,
    ILanguageService languageService,
    IManufacturerService manufacturerService,
    IProductService productService,
    IProductTagService productTagService,
    IPictureService pictureService,
    IRepository<Product> productRepository,
    IRepository<LocalizedProperty> localizedPropertyRepository,
    IRepository<ProductSpecificationAttribute> productSpecificationAttributeRepository,
    IRepository<SpecificationAttribute> specificationAttributeRepository,
    IRepository<SpecificationAttributeOption> specificationAttributeOptionRepository,
    IRepository<ProductAttributeMapping> productAttributeMappingRepository,
    IRepository<ProductAttributeValue> productAttributeValueRepository,
    IRepository<ProductCategory> productCategoryRepository,
    IRepository<ProductManufacturer> productManufacturerRepository,
    IRepository<Manufacturer> manufacturerRepository,
    IRepository<ProductProductTagMapping> productProductTagMappingRepository,
    IRepository<ProductTag> productTagRepository,
    IRepository<StoreMapping> storeMappingRepository,
    IRepository<PipelineBuffer> pipelineBufferRepository,
    IRepository<UrlRecord> urlRecordRepository,
    IRepository<ProductAttributeCombination> productVariantAttributeCombinationRepository) : IProductDocumentBuilder
{
    /// <inheritdoc />
    public async Task<(List<ProductDocument> documents, bool hasNextPage)> BuildChunkAsync(
        List<int> ids,
        Dictionary<int, ProductDocument>? existing = null)
    {
        var products = await ReadProductsByIdsAsync(ids);
        var data = await LoadChunkDataAsync(ids, products);

        var documents = new List<ProductDocument>(products.Count);
        foreach (var product in products)
        {
            var document = BuildOne(
                product,
                data,
                existing is not null &&
                existing.TryGetValue(product.Id, out var prev)
                    ? prev
                    : null);

            documents.Add(document);
        }

        return (documents, false);
    }

    #region PipelineBuffer helpers

    /// <summary>
    /// Loads one chunk of non-deleted products by id.
    /// </summary>
    private async Task<List<Product>> ReadProductsByIdsAsync(List<int> ids)
    {
        List<Product> result = [];

        foreach (var chunk in ids.Chunk(Constants.CHUNK_SIZE))
        {
            var list = await productRepository.Table
                .Where(x => chunk.Contains(x.Id) && !x.Deleted)
                .ToListAsync();

            result.AddRange(list);
        }

        return result;
    }

    /// <summary>
    /// Runs <paramref name="query"/> for each chunk of <paramref name="ids"/> and collects the rows.
    /// </summary>
    private static async Task<List<T>> ReadByChunksAsync<T>(List<int> ids, Func<List<int>, IQueryable<T>> query)
    {
        List<T> result = [];

        foreach (var chunk in ids.Chunk(Constants.CHUNK_SIZE))
        {
            var list = await query(chunk.ToList()).ToListAsync();

            result.AddRange(list);
        }

        return result;
    }

    /// <summary>
    /// Bulk-loads everything needed to build <see cref="ProductDocument"/> for a chunk of products
    /// in a handful of queries instead of one-per-product.
    /// </summary>
    private async Task<ChunkData> LoadChunkDataAsync(List<int> ids, List<Product> products)
    {
        // Resolve defaults and locales from sources we already control (languages, caches)
        var languages = await languageService.GetAllLanguagesAsync();
        var defaultLanguageId = languages.FirstOrDefault()?.Id ?? 1;

        var languageIds = languages.Select(l => l.Id).ToList();
        var localeKeys = Constants.SQL_LOCALE_KEYS.ToList();

        // ProductAttribute
        #region Product attribute

        var attrMappings = await productAttributeMappingRepository.Table
            .Where(x => ids.Contains(x.ProductId))
            .ToListAsync();

        var mapIds = attrMappings.Select(x => x.Id).Distinct().ToList();

        var attrValues = await productAttributeValueRepository.Table
            .Where(x => mapIds.Contains(x.ProductAttributeMappingId))
            .ToListAsync();

        #endregion

        //RatingBystes
        #region Rating Bayes

        // Per-product rating stats
        var statsRows = await serviceProvider
            .GetRequiredService<IRepository<MelveVo.Plugin.Search.Elastic.Domain.ElasticProductStats>>()
            .Table
            .Where(x => ids.Contains(x.ProductId))
            .ToListAsync();

        var stats = statsRows.ToLookup(x => x.ProductId);

        #endregion

        // Stock quantity (sum across warehouses)
        #region Stock quantity

        var warehouseProductIds = products
            .Where(product => product.ManageInventoryMethodId == (int)ManageInventoryMethod.ManageStock
                              && product.UseMultipleWarehouses)
            .Select(product => product.Id)
            .ToList();

        var inventory = await ReadByChunksAsync(warehouseProductIds, chunk => serviceProvider
            .GetRequiredService<IRepository<ProductWarehouseInventory>>().Table
            .Where(w => chunk.Contains(w.ProductId))
            .Select(w => new { w.ProductId, w.StockQuantity, w.ReservedQuantity }));

        var inventoryByProduct = inventory
            .GroupBy(i => i.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.StockQuantity - i.ReservedQuantity));

        #endregion

        // Store mappings — {EntityId: [StoreId]}
        #region Store mapping

        var storeNames = await serviceProvider.GetRequiredService<IRepository<Store>>().Table
            .ToDictionaryAsync(s => s.Id, s => s.Name);

        var storeProductIds = products
            .Where(p => p.LimitedToStores)
            .Select(p => p.Id)
            .ToList();

        var storeMappingRows = await ReadByChunksAsync(storeProductIds, chunk => storeMappingRepository.Table
            .Where(sm => chunk.Contains(sm.EntityId) && sm.EntityName == nameof(Product))
            .Select(sm => new { sm.EntityId, sm.StoreId }));

        var storeMappings = storeMappingRows
            .Where(mapping => mapping.StoreId > 0)
            .ToLookup(mapping => mapping.EntityId, mapping => mapping.StoreId);

        #endregion

        // Customer role mappings — {EntityId: [RoleId]}
        #region Acl mapping

        var aclProductIds = products
            .Where(p => p.SubjectToAcl)
            .Select(p => p.Id)
            .ToList();

        var aclRows = await ReadByChunksAsync(aclProductIds, chunk => serviceProvider
            .GetRequiredService<IRepository<AclRecord>>().Table
            .Where(a => chunk.Contains(a.EntityId) && a.EntityName == nameof(Product))
            .Select(a => new { a.EntityId, a.CustomerRoleId }));

        var aclMappings = aclRows
            .Where(acl => acl.CustomerRoleId > 0)
            .ToLookup(acl => acl.EntityId, acl => acl.CustomerRoleId);

        #endregion

        //Manufacturers
        #region Manufacturers

        var productManufacturers = await ReadByChunksAsync(ids, chunk => productManufacturerRepository.Table
            .Where(x => chunk.Contains(x.ProductId)));

        var manufacturerIds = productManufacturers.Select(x => x.ManufacturerId).Distinct().ToList();

        var manufacturers = await ReadByChunksAsync(manufacturerIds, chunk => manufacturerRepository.Table
            .Where(x => chunk.Contains(x.Id) && x.Published && !x.Deleted)
            .Select(m => new
            {
                m.Id,
                m.Name
            }));

        #endregion

        //ProductTags
        #region ProductTags

        var productTagMappings = await ReadByChunksAsync(ids, chunk => productProductTagMappingRepository.Table
            .Where(x => chunk.Contains(x.ProductId)));

        var tagIds = productTagMappings.Select(x => x.ProductTagId).Distinct().ToList();

        var allTags = await ReadByChunksAsync(tagIds, chunk => productTagRepository.Table
            .Where(x => chunk.Contains(x.Id))
            .Select(pt => new
            {
                pt.Id,
                pt.Name
            }));

        #endregion

        //SpecificationAttribute
        #region SpecificationAttribute

        var productSpecificationAttributes = (await ReadByChunksAsync(ids, chunk =>
                productSpecificationAttributeRepository.Table
                    .Where(x => chunk.Contains(x.ProductId))))
            .OrderBy(x => x.DisplayOrder)
            .ToList();

        var optionIds = productSpecificationAttributes
            .Select(psa => psa.SpecificationAttributeOptionId)
            .Distinct()
            .ToList();

        var specificationAttributeOptions = await ReadByChunksAsync(optionIds, chunk =>
            specificationAttributeOptionRepository.Table
                .Where(x => chunk.Contains(x.Id)));

        var attributeIds = specificationAttributeOptions
            .Select(sao => sao.SpecificationAttributeId)
            .Distinct()
            .ToList();

        var specificationAttributes = await ReadByChunksAsync(attributeIds, chunk =>
            specificationAttributeRepository.Table
                .Where(x => chunk.Contains(x.Id)));

        #endregion

        // VariantAttribute
        #region VariantAttribute

        // Variant combinations (aggregated)
        var combinations = (await ReadByChunksAsync(ids, chunk => productVariantAttributeCombinationRepository.Table
                .Where(v => chunk.Contains(v.ProductId))
                .Select(v => new
                {
                    v.Id,
                    v.ProductId,
                    v.Sku,
                    v.ManufacturerPartNumber,
                    v.Gtin,
                    v.StockQuantity,
                    v.AllowOutOfStockOrders
                })))
            .ToLookup(v => v.ProductId, v => new CombinationInfo
            {
                Sku = v.Sku,
                ManufacturerPartNumber = v.ManufacturerPartNumber,
                Gtin = v.Gtin,
                StockQuantity = v.StockQuantity,
                AllowOutOfStockOrders = v.AllowOutOfStockOrders
            });

        #endregion

        // UrlRecords
        #region SEO

        var urlRecords = await urlRecordRepository.Table
            .Where(x => ids.Contains(x.EntityId) && x.EntityName == nameof(Product))
            .ToListAsync();

        #endregion

        // Localized values — only the configured locale keys
        #region Product localized properties

        const string localeKeyGroup = nameof(Product);

        var localizedRows = await ReadByChunksAsync(ids, chunk => localizedPropertyRepository.Table
            .Where(x => x.LocaleKeyGroup == localeKeyGroup && chunk.Contains(x.EntityId) &&
                        languageIds.Contains(x.LanguageId) && localeKeys.Contains(x.LocaleKey))
            .Select(x => new
            {
                x.Id,
                x.EntityId,
                x.LanguageId,
                x.LocaleKey,
                x.LocaleValue
            }));

        #endregion

        //Infrastructure
        #region Infrastructure

        var productCategories = await ReadByChunksAsync(ids, chunk => productCategoryRepository.Table
            .Where(x => chunk.Contains(x.ProductId)));

        #endregion

        //EntityIds
        #region EntityIds

        var includedIds = (await pipelineBufferRepository.Table.Where(x => ids.Contains(x.EntityId))
            .ToDictionaryAsync(x => x.EntityId, x => x.IsIndexed)).Where(x =>
            x.Value).Select(x => x.Key).ToList();

        var grouped = (await ReadByChunksAsync(ids, chunk => productRepository.Table
                .Where(p => chunk.Contains(p.ParentGroupedProductId) && !p.Deleted)))
            .Select(p => p.ParentGroupedProductId)
            .ToArray();

        #endregion

        return new ChunkData
        {
            DefaultLanguageId = defaultLanguageId,
            LanguageIdList = languageIds,
            IncludedIds = includedIds,

            ProductCategoriesByProduct = productCategories.ToLookup(x => x.ProductId),

            AttrMappingsByProduct = attrMappings.ToLookup(x => x.ProductId),
            AttrValuesByMapping = attrValues.ToLookup(x => x.ProductAttributeMappingId),

            ManufacturersByProduct = productManufacturers.ToLookup(x => x.ProductId),
            Manufacturers = manufacturers.ToDictionary(manufacturer => manufacturer.Id, manufacturer => manufacturer.Name),

            TagMappingsByProduct = productTagMappings.ToLookup(x => x.ProductId),
            Tags = allTags.ToDictionary(t => t.Id, t => t.Name),

            SpecMappingsByProduct = productSpecificationAttributes.ToLookup(x => x.ProductId),
            SpecOptions = specificationAttributeOptions.ToDictionary(x => x.Id),
            SpecAttributes = specificationAttributes.ToDictionary(x => x.Id),

            CombinationsByProduct = combinations,
            UrlRecordsByProduct = urlRecords.ToLookup(x => x.EntityId),
            LocalizedValues = localizedRows.ToLookup(x => (x.EntityId, x.LanguageId), x => (x.LocaleKey, x.LocaleValue)),

            StoreMappingByProduct = storeMappings,
            AclMappingByProduct = aclMappings,

            GroupedProductIds = grouped.ToList(),

            InventoryByProduct = inventoryByProduct,
            StatsByProduct = stats,
            StoreNames = storeNames
        };
    }

    /// <summary>
    /// Builds a single <see cref="ProductDocument"/> from a pre-loaded <paramref name="data"/> cache.
    /// No database access — everything was loaded by <see cref="LoadChunkDataAsync"/>.
    /// </summary>
    private ProductDocument? BuildOne(
        Product product,
        ChunkData data,
        ProductDocument? existing)
    {
        var productId = product.Id;

        //Infrastructure
        var categoriesId = data.ProductCategoriesByProduct[productId]
            .Select(x => x.CategoryId)
            .ToArray();

        //Manufacturers
        var manufacturers = data.ManufacturersByProduct[productId]
            .Where(x => data.Manufacturers.ContainsKey(x.ManufacturerId))
            .Select(x => data.Manufacturers[x.ManufacturerId])
            .ToArray();

        //SpecificationAttribute
        var spec = data.SpecMappingsByProduct[productId].ToArray();

        var specifications = spec
            .Where(x => x.AttributeTypeId == (int)SpecificationAttributeType.Option &&
                        data.SpecOptions.ContainsKey(x.SpecificationAttributeOptionId))
            .Select(x => data.SpecOptions[x.SpecificationAttributeOptionId])
            .Select(o => (
                AttributeId: o.SpecificationAttributeId,
                Name: data.SpecAttributes.TryGetValue(o.SpecificationAttributeId, out var attribute)
                    ? attribute.Name
                    : string.Empty,
                OptionName: o.Name))
            .ToList();

        var resSpec = spec
            .Where(x => x.AttributeTypeId == (int)SpecificationAttributeType.Option)
            .Select(x => x.SpecificationAttributeOptionId)
            .ToArray();

        // Collect AttributeKey IDs
        var attributeKeys = specifications
            .Select(s => s.AttributeId)
            .Where(id => id > 0)
            .Distinct()
            .ToArray();

        //Attribute
        var attributes = data.AttrMappingsByProduct[productId]
            .Select(x =>
            {
                var val = data.AttrValuesByMapping[x.Id]
                    .Select(y => y.Name)
                    .FirstOrDefault();

                return (Attribute: x.ProductAttributeId, Value: val);
            })
            .ToList();

        //VariantAttribute
        var combinations = data.CombinationsByProduct[productId];

        // Sku/Gtin/MPN of the attribute combinations
        #region Variant attribute

        var sku = combinations.Select(s => s.Sku).ToArray();
        var manufacturerPartNumber = combinations.Select(s => s.ManufacturerPartNumber).ToArray();
        var gtin = combinations.Select(s => s.Gtin).ToArray();

        #endregion

        //Stock quantity
        var productStockQuantity = data.InventoryByProduct.TryGetValue(productId, out var quantity)
            ? quantity
            : product.StockQuantity;

        //RatingBayes
        double? ratingBayes = null;

        //Store/Acl restriction
        int[] storeIds = data.StoreMappingByProduct[productId].ToArray();
        int[] aclIds = data.AclMappingByProduct[productId].ToArray();

        //Store names: with LimitedToStores=false this is empty (open in all stores), otherwise
        //the product is only visible in the parallel StoreNames[i].
        var storeNames = storeIds.Length == 0 && !product.LimitedToStores
            ? Array.Empty<string>()
            : storeIds.Select(id =>
                    data.StoreNames.TryGetValue(id, out var n) ? n : string.Empty)
                .ToArray();

        //Localized values: (LanguageId, LocaleKey) -> localized string; missing entries fall through to the default value
        string? tryLocalized(int langId, string key) =>
            data.LocalizedValues[(productId, langId)]
                .FirstOrDefault(p => p.LocaleKey == key).LocaleValue;

        // Build one product row per search language. Missing/empty localized strings fall back to the
        // base product fields so the storefront always shows something.
        ProductDocumentLanguage BuildLanguageRow(int langId, bool isDefault)
        {
            // Name: localized or, if blank, the base product name
            var name = tryLocalized(langId, nameof(Product.Name));
            name = string.IsNullOrWhiteSpace(name) ? product.Name : name;
            var fullDescription = tryLocalized(langId, nameof(Product.FullDescription));
            fullDescription = string.IsNullOrWhiteSpace(fullDescription) ? product.FullDescription : fullDescription;

            return new ProductDocumentLanguage
            {
                IsDefault = isDefault,
                LanguageId = langId,
                Name = name,
                ShortDescription = tryLocalized(langId, nameof(Product.ShortDescription)) ??
                                   string.Empty,
                Description = fullDescription,
                Seo = (data.UrlRecordsByProduct.Contains(productId)
                          ? data.UrlRecordsByProduct[productId].FirstOrDefault()?.Slug
                          : null) ?? product.Sku
            };
        }

        var productLanguages = new[]
            {
                data.LanguageIdList.Select(lid => BuildLanguageRow(lid, false))
                    .ToList(),
                data.DefaultLanguageId.HasValue
                    ? new List<ProductDocumentLanguage>
                    {
                        BuildLanguageRow(data.DefaultLanguageId.Value, true)
                    }
                    : null!
            }
            .SelectMany(l => l).Where(l => l is not null)
            .DistinctBy(l => (l.Name, l.ShortDescription))
            .ToList();

        return new ProductDocument
        {
            Id = productId,
            ManageInventoryMethodId = product.ManageInventoryMethodId,
            AttributeKeys = attributeKeys,
            AttributeNames = specifications.Select(s => s.Name).ToArray(),
            AttributeValues = specifications.Select(s => s.OptionName).ToArray(),
            ProductAttribute = attributes.Select(a => a.Attribute).Distinct().ToArray(),
            ProductAttributeValue = attributes.Select(a => a.Value).Distinct().ToArray(),
            CategoryName = existing?.CategoryName ?? Array.Empty<string>(),
            CategoryId = categoriesId,
            CreatedOnUtc = product.CreatedOnUtc,
            Gtin = product.Gtin,
            GtinVariant = gtin,
            ManufacturerId = data.ManufacturersByProduct[productId].Select(x => x.ManufacturerId).ToArray(),
            ManufacturerName = manufacturers.ToArray(),
            ManufacturerPartNumber = product.ManufacturerPartNumber,
            ManufacturerPartNumberVariant = manufacturerPartNumber,
            OldPrice = existing?.OldPrice ?? 0m,
            Price = existing?.Price ?? 0m,
            SpecialPrice = existing?.SpecialPrice ?? 0m,
            ProductManufacturer = data.ManufacturersByProduct[productId].Select(x => x.ManufacturerId).ToArray(),
            ProductProductTag = data.TagMappingsByProduct[productId].Select(x => x.ProductTagId).ToArray(),
            ProductType = product.ProductTypeId,
            ProductTypeList = [product.ProductTypeId],
            Published = product.Published,
            SpecificationAttribute = resSpec,
            Sku = product.Sku,
            SkuVariant = sku,
            Stock = productStockQuantity is >= 1 || product.AllowOutOfStockOrders,
            LimitedToStores = product.LimitedToStores,
            StoreIds = storeIds,
            StoreNames = storeNames,
            SubjectToAcl = product.SubjectToAcl,
            AclCustomerRoleIds = aclIds,
            RatingBayes = ratingBayes,
            ProductLanguages = productLanguages
        };
    }

    #endregion
}
