using System.Buffers;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Services.Index;

/// <summary>
/// Builds the JSON documents that are bulk-indexed into Elasticsearch for batches of products.
/// </summary>
public partial class ProductDocumentBuilder : IProductDocumentBuilder
{
    public async Task<IList<ProductDocument>> BuildAsync(
        IList<int> productIds,
        IndexMeta meta,
        CancellationToken cancellationToken = default)
    {
        var result = new List<ProductDocument>();
        if (productIds == null || productIds.Count == 0)
            return result;

        var timer = Stopwatch.StartNew();
        var requestedIds = productIds.Distinct().ToList();
        var languageIds = AllLanguageIds(meta);

        var loadedProducts = await LoadAsync(requestedIds.Where(id => id > 0), Products, cancellationToken);
        var eligibleProducts = loadedProducts
            .Where(IsEligible)
            .OrderBy(p => p.Id)
            .ToList();

        var writtenDocuments = new Dictionary<int, ProductDocument>();
        var categoryCount = 0;
        if (eligibleProducts.Any())
        {
            var context = await BuildContextAsync(eligibleProducts, languageIds, cancellationToken);
            categoryCount = context.CategoryRowCount;

            foreach (var product in eligibleProducts)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    var root = BuildRootNode(product, context);
                    writtenDocuments[product.Id] = new ProductDocument
                    {
                        ProductId = product.Id,
                        Eligible = true,
                        Json = Serialize(root),
                        Hash = DocHasher.Compute(root)
                    };
                }
                catch (Exception exception)
                {
                    throw new InvalidOperationException(
                        $"Product {product.Id} could not be serialized for Elasticsearch: {exception.Message}",
                        exception);
                }
            }
        }

        // Every requested id, eligible or not, produces exactly one entry.
        foreach (var productId in requestedIds)
        {
            result.Add(
                writtenDocuments.TryGetValue(productId, out var document)
                    ? document
                    : new ProductDocument { ProductId = productId, Eligible = false });
        }

        if (_settings.showDebugInfo)
        {
            await _logger.LogMessageAsync(
                $"[CloudElastic] Built {requestedIds.Count} requested product documents; " +
                $"{eligibleProducts.Count} eligible, " +
                $"context {categoryCount} category rows, languages [{string.Join(",", languageIds)}], " +
                $"{timer.ElapsedMilliseconds} ms." +
                (languageIds.Count == 0 ? " Warning: no published languages were found." : string.Empty));
        }

        return result;
    }

    private void AppendLanguageFields(
        JsonObject node,
        Product product,
        ProductParts parts,
        int languageId,
        ProductDocumentContext context)
    {
        var name = NormalizeText(context.ProductLocalizations.Get(product.Id, languageId, nameof(Product.Name), product.Name));
        if (name.Length > 0)
            node[IndexFields.Lang(IndexFields.Name, languageId)] = name;

        var manufacturerNames = parts.ManufacturerIds
            .Select(id => NormalizeText(context.ManufacturerLocalizations.Get(
                id,
                languageId,
                nameof(Manufacturer.Name),
                context.ManufacturerNames[id])))
            .ToList();
        WriteStringList(node, IndexFields.Lang(IndexFields.ManufacturerNames, languageId), manufacturerNames);

        WriteStringList(
            node,
            IndexFields.Lang(IndexFields.CategoryNames, languageId),
            parts.CategoryIds
                .Where(id => context.Categories.TryGetValue(id, out var category) && category.Published)
                .Select(id => NormalizeText(context.CategoryLocalizations.Get(
                    id,
                    languageId,
                    nameof(Category.Name),
                    context.Categories[id].Name))));

        WriteStringList(
            node,
            IndexFields.Lang(IndexFields.TagNames, languageId),
            parts.TagIds
                .Where(id => context.TagNames.ContainsKey(id))
                .Select(id => NormalizeText(context.TagLocalizations.Get(
                    id,
                    languageId,
                    nameof(ProductTag.Name),
                    context.TagNames[id]))));

        WriteStringList(
            node,
            IndexFields.Lang(IndexFields.SpecificationNames, languageId),
            SpecificationTexts(parts.Specifications, languageId, context));

        if (_settings.SearchMetaKeywords)
        {
            WriteStringList(
                node,
                IndexFields.Lang(IndexFields.MetaKeywords, languageId),
                SplitKeywords(context.ProductLocalizations.Get(
                    product.Id,
                    languageId,
                    nameof(Product.MetaKeywords),
                    product.MetaKeywords)));
        }

        WriteStringList(
            node,
            IndexFields.Lang(IndexFields.ChildNames, languageId),
            parts.Children.Select(child => NormalizeText(context.ChildLocalizations.Get(
                child.Id,
                languageId,
                nameof(Product.Name),
                child.Name))));

        var shortDescription = StripHtml(context.ProductLocalizations.Get(
            product.Id,
            languageId,
            nameof(Product.ShortDescription),
            product.ShortDescription));
        if (shortDescription.Length > 0)
            node[IndexFields.Lang(IndexFields.ShortDescription, languageId)] = shortDescription;

        var fullDescription = Truncate(
            StripHtml(context.ProductLocalizations.Get(
                product.Id,
                languageId,
                nameof(Product.FullDescription),
                product.FullDescription)),
            5000);
        if (fullDescription.Length > 0)
            node[IndexFields.Lang(IndexFields.FullDescription, languageId)] = fullDescription;

        if (name.Length > 0)
            node[IndexFields.Lang(IndexFields.NameSort, languageId)] = Truncate(name, 200);

        var brand = manufacturerNames.FirstOrDefault(manufacturerName => manufacturerName.Length > 0);
        if (!string.IsNullOrEmpty(brand))
            node[IndexFields.Lang(IndexFields.BrandSort, languageId)] = Truncate(brand, 200);

        WriteStringList(
            node,
            IndexFields.Lang(IndexFields.NameNGrams, languageId),
            CodeNormalizer.CompactNGrams(name, 3, 64));
    }

    private JsonObject BuildRootNode(Product product, ProductDocumentContext context)
    {
        var isGrouped = product.ProductTypeId == (int)ProductType.GroupedProduct;
        var categoryMappings = context.CategoryMappings[product.Id].ToList();
        var manufacturerMappings = context.ManufacturerMappings[product.Id].ToList();
        var parts = new ProductParts
        {
            Children = isGrouped
                ? context.Children[product.Id].ToList()
                : []
        };
        parts.CategoryIds = context.CategoryPaths.TryGetValue(product.Id, out var categoryIds)
            ? categoryIds
            : new List<int>();
        parts.ManufacturerIds = manufacturerMappings
            .Select(mapping => mapping.ManufacturerId)
            .Where(id => context.ManufacturerNames.ContainsKey(id))
            .Distinct()
            .ToList();
        parts.TagIds = context.TagMappings[product.Id]
            .Select(mapping => mapping.ProductTagId)
            .Distinct()
            .ToList();
        parts.Specifications = context.SpecificationMappings[product.Id].ToList();

        var node = new JsonObject
        {
            [IndexFields.ProductId] = product.Id,
            [IndexFields.DisplayOrder] = product.DisplayOrder,
            [IndexFields.VendorId] = product.VendorId,
            [IndexFields.ProductTypeId] = product.ProductTypeId,
            [IndexFields.ParentGroupedProductId] = product.ParentGroupedProductId
        };

        if (isGrouped)
            WriteIntList(node, IndexFields.AssociatedProducts, context.AssociatedProductIds[product.Id]);

        node[IndexFields.Stores] = product.LimitedToStores
            ? IntArray(context.StoreIds[product.Id])
            : IntArray(AllStoreIds);
        node[IndexFields.Customers] = product.SubjectToAcl
            ? IntArray(context.CustomerRoleIds[product.Id])
            : IntArray(AllStoreIds);
        node[IndexFields.Visibility] = true;
        node[IndexFields.Has] = true;
        WriteDate(node, IndexFields.AvailableStartDateTime, product.AvailableStartDateTimeUtc);
        WriteDate(node, IndexFields.AvailableEndDateTime, product.AvailableEndDateTimeUtc);
        node[IndexFields.MarkAsNew] = product.MarkAsNew;
        WriteDate(node, IndexFields.MarkAsNewStartDateTime, product.MarkAsNewStartDateTimeUtc);
        WriteDate(node, IndexFields.MarkAsNewEndDateTime, product.MarkAsNewEndDateTimeUtc);
        node[IndexFields.CreatedOn] = Timestamp(product.CreatedOnUtc);
        node[IndexFields.UpdatedOn] = Timestamp(GetUpdatedOnUtc(product));
        node[IndexFields.Price] = product.Price;

        var displayPrice = GetDisplayPrice(product, isGrouped, parts.Children);
        if (displayPrice.HasValue)
            node[IndexFields.DisplayPrice] = displayPrice.Value;

        if (product.OldPrice > decimal.Zero)
            node[IndexFields.OldPrice] = product.OldPrice;

        node[IndexFields.DiscountActive] = product.OldPrice > product.Price && product.Price > decimal.Zero;
        node[IndexFields.Instock] = isGrouped
            ? parts.Children.Any(child => InStock(child, context))
            : InStock(product, context);

        WriteIntList(node, IndexFields.CategoryIds, categoryMappings.Select(mapping => mapping.CategoryId));
        WriteIntList(
            node,
            IndexFields.NonFeaturedCategories,
            categoryMappings
                .Where(mapping => !mapping.IsFeaturedProduct)
                .Select(mapping => mapping.CategoryId));
        WriteIntList(node, IndexFields.CategoryPaths, parts.CategoryIds);
        WriteObjectList(
            node,
            IndexFields.CategoriesArray,
            IndexFields.CategoryIdChild,
            categoryMappings.Select(mapping => (
                mapping.CategoryId,
                mapping.DisplayOrder,
                mapping.IsFeaturedProduct)));

        WriteIntList(
            node,
            IndexFields.Manufacturers,
            manufacturerMappings.Select(mapping => mapping.ManufacturerId));
        WriteIntList(
            node,
            IndexFields.NonFeaturedManufacturers,
            manufacturerMappings
                .Where(mapping => !mapping.IsFeaturedProduct)
                .Select(mapping => mapping.ManufacturerId));
        WriteObjectList(
            node,
            IndexFields.ManufacturersArray,
            IndexFields.ManufacturerIdChild,
            manufacturerMappings.Select(mapping => (
                mapping.ManufacturerId,
                mapping.DisplayOrder,
                mapping.IsFeaturedProduct)));

        WriteIntList(node, IndexFields.ProductTags, parts.TagIds);
        WriteIntList(
            node,
            IndexFields.FilterableSpecificationAttributeOptions,
            parts.Specifications
                .Where(mapping => mapping.AllowFiltering)
                .Select(mapping => mapping.SpecificationAttributeOptionId));
        WriteIntList(
            node,
            IndexFields.SpecificationAttributeOption,
            parts.Specifications.Select(mapping => mapping.SpecificationAttributeOptionId));
        WriteIntList(
            node,
            IndexFields.SpecificationAttributeGroup,
            parts.Specifications.Select(mapping =>
                context.SpecificationOptions.TryGetValue(
                    mapping.SpecificationAttributeOptionId,
                    out var specificationOption)
                    ? specificationOption.SpecificationAttributeId
                    : 0));

        AppendStoreLanguageSearchFields(node, product, context);
        AppendChildProductFields(node, product, parts.Children, context);

        foreach (var languageId in context.LanguageIds)
            AppendLanguageFields(node, product, parts, languageId, context);

        return node;
    }

    private static string Serialize(JsonObject root)
    {
        var buffer = new ArrayBufferWriter<byte>(16 * 1024);
        using (var writer = new Utf8JsonWriter(buffer, JsonOptions))
            root.WriteTo(writer);

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    private ElasticSearchSettings _settings => _elasticSearchSettings;
    private IRepository<Product> eic => _productRepository;
    private IRepository<Category> ehz => _categoryRepository;
    private IStatsService ag => _statsService;
    private static Regex eht => HtmlTagsPattern;
    private static Regex ehu => HtmlTagsPattern;
    private static JsonWriterOptions JsonOptions => DetailedFacetJsonWriterOptions;
    private static int[] AllStoreIds => SingleZeroArray;

    private int o() => GetRatingMinReviews();
    private static List<int> AllLanguageIds(IndexMeta meta) => GetLanguageIds(meta);
    private IQueryable<Product> Products(List<int> chunk) => BuildProductBatchQuery(chunk);
    private static Task<List<T>> LoadAsync<T>(IEnumerable<int> ids, Func<List<int>, IQueryable<T>> buildQuery, CancellationToken cancellationToken)
        => GetInChunksAsync(ids, buildQuery, cancellationToken);
    private static bool IsEligible(Product product) => IsVisible(product);
    private static string NormalizeText(string value) => NormalizeWhitespace(value);
    private static void WriteStringList(JsonObject node, string field, IEnumerable<string> values) => SetStrings(node, field, values);
    private static void WriteIntList(JsonObject node, string field, IEnumerable<int> ids) => SetIds(node, field, ids);
    private static void WriteObjectList(JsonObject node, string field, string idField, IEnumerable<(int Id, int DisplayOrder, bool Flag)> mappings)
        => SetMappings(node, field, idField, mappings);
    private static void WriteDate(JsonObject node, string field, DateTime? value) => SetDate(node, field, value);
    private static JsonArray IntArray(IEnumerable<int> ids) => ToSortedArray(ids);
    private static string Timestamp(DateTime value) => FormatDate(value);
    private static bool InStock(Product product, ProductDocumentContext context) => IsInStock(product, context);
    private DateTime GetUpdatedOnUtc(Product product) => GetNewestDate(product);
    private static IEnumerable<string> SpecificationTexts(IEnumerable<ProductSpecificationAttribute> mappings, int languageId, ProductDocumentContext context)
        => GetSpecificationValues(mappings, languageId, context);
    private static string Sanitize(string value) => NormalizeWhitespace(value);
    private static string SanitizeCustomValue(string value) => StripHtml(value);

    private void AppendStoreLanguageSearchFields(JsonObject node, Product product, ProductDocumentContext context)
        => AddStats(node, product, context);

    private static void AppendChildProductFields(JsonObject node, Product product, IList<Product> children, ProductDocumentContext context)
        => AddCodes(node, product, children, context);

    /// <summary>
    /// Loads, for a batch of eligible products, every related row their documents are written from.
    /// </summary>
    private async Task<ProductDocumentContext> BuildContextAsync(IList<Product> products, List<int> languageIds, CancellationToken cancellationToken)
    {
        var productIds = products.Select(product => product.Id).ToList();
        var context = new ProductDocumentContext { LanguageIds = languageIds };

        var children = await GetInChunksAsync(productIds, ids => _productRepository.Table
            .Where(child => ids.Contains(child.ParentGroupedProductId) && child.Published && !child.Deleted), cancellationToken);
        children = children.OrderBy(child => child.DisplayOrder).ThenBy(child => child.Id).ToList();
        context.Children = children.ToLookup(child => child.ParentGroupedProductId);
        context.AssociatedProductIds = children.ToLookup(child => child.ParentGroupedProductId, child => child.Id);
        var productAndChildIds = productIds.Concat(children.Select(child => child.Id)).ToList();

        var categories = await LoadCategoriesAsync(cancellationToken);
        var categoryMappings = await GetInChunksAsync(productIds, ids => _productCategoryRepository.Table
            .Where(mapping => ids.Contains(mapping.ProductId)), cancellationToken);
        context.Categories = categories;
        context.CategoryRowCount = categories.Count;
        context.CategoryMappings = categoryMappings.OrderBy(mapping => mapping.DisplayOrder).ToLookup(mapping => mapping.ProductId);
        context.CategoryPaths = productIds.ToDictionary(id => id,
            id => ExpandWithParents(context.CategoryMappings[id].Select(mapping => mapping.CategoryId), categories).ToList());

        var manufacturerMappings = await GetInChunksAsync(productIds, ids => _productManufacturerRepository.Table
            .Where(mapping => ids.Contains(mapping.ProductId)), cancellationToken);
        var manufacturers = await GetInChunksAsync(manufacturerMappings.Select(mapping => mapping.ManufacturerId), ids => _manufacturerRepository.Table
            .Where(manufacturer => ids.Contains(manufacturer.Id) && manufacturer.Published && !manufacturer.Deleted), cancellationToken);
        context.ManufacturerMappings = manufacturerMappings.OrderBy(mapping => mapping.DisplayOrder).ToLookup(mapping => mapping.ProductId);
        context.ManufacturerNames = manufacturers.ToDictionary(manufacturer => manufacturer.Id, manufacturer => manufacturer.Name);

        var tagMappings = await GetInChunksAsync(productIds, ids => _productTagMappingRepository.Table
            .Where(mapping => ids.Contains(mapping.ProductId)), cancellationToken);
        var tags = await GetInChunksAsync(tagMappings.Select(mapping => mapping.ProductTagId), ids => _productTagRepository.Table
            .Where(tag => ids.Contains(tag.Id)), cancellationToken);
        context.TagMappings = tagMappings.ToLookup(mapping => mapping.ProductId);
        context.TagNames = tags.ToDictionary(tag => tag.Id, tag => tag.Name);

        var specifications = await GetInChunksAsync(productIds, ids => _productSpecificationAttributeRepository.Table
            .Where(mapping => ids.Contains(mapping.ProductId)), cancellationToken);
        var options = await GetInChunksAsync(specifications.Select(mapping => mapping.SpecificationAttributeOptionId), ids => _specificationAttributeOptionRepository.Table
            .Where(option => ids.Contains(option.Id)), cancellationToken);
        var attributes = await GetInChunksAsync(options.Select(option => option.SpecificationAttributeId), ids => _specificationAttributeRepository.Table
            .Where(attribute => ids.Contains(attribute.Id)), cancellationToken);
        context.SpecificationMappings = specifications.OrderBy(mapping => mapping.DisplayOrder).ToLookup(mapping => mapping.ProductId);
        context.OptionsById = options.ToDictionary(option => option.Id);
        context.AttributesById = attributes.ToDictionary(attribute => attribute.Id);

        var storeMappings = await GetInChunksAsync(productIds, ids => _storeMappingRepository.Table
            .Where(mapping => mapping.EntityName == nameof(Product) && ids.Contains(mapping.EntityId)), cancellationToken);
        var aclRecords = await GetInChunksAsync(productIds, ids => _aclRecordRepository.Table
            .Where(record => record.EntityName == nameof(Product) && ids.Contains(record.EntityId)), cancellationToken);
        context.StoreIds = storeMappings.ToLookup(mapping => mapping.EntityId, mapping => mapping.StoreId);
        context.CustomerRoleIds = aclRecords.ToLookup(record => record.EntityId, record => record.CustomerRoleId);

        var warehouseIds = products.Concat(children).Where(product => product.UseMultipleWarehouses).Select(product => product.Id);
        var inventories = await GetInChunksAsync(warehouseIds, ids => _productWarehouseInventoryRepository.Table
            .Where(inventory => ids.Contains(inventory.ProductId)), cancellationToken);
        var combinations = await GetInChunksAsync(productAndChildIds, ids => _productAttributeCombinationRepository.Table
            .Where(combination => ids.Contains(combination.ProductId)), cancellationToken);
        context.WarehouseStockByProduct = inventories.GroupBy(inventory => inventory.ProductId)
            .ToDictionary(group => group.Key, group => group.Sum(inventory => inventory.StockQuantity - inventory.ReservedQuantity));
        context.CombinationsByProduct = combinations.ToLookup(combination => combination.ProductId);

        context.StatsByProduct = await LoadStatsAsync(productIds);
        context.RatingPriorMean = await GetFallbackRatingMeanAsync(context.StatsByProduct, products);

        var nameKey = new List<string> { LOCALE_KEY_NAME };
        context.ProductLocalizations = context.ChildLocalizations = await LoadLocalizedValuesAsync(nameof(Product),
            [LOCALE_KEY_NAME, LOCALE_KEY_SHORT_DESCRIPTION, LOCALE_KEY_FULL_DESCRIPTION, LOCALE_KEY_META_KEYWORDS],
            languageIds, productAndChildIds, cancellationToken);
        context.CategoryLocalizations = await LoadLocalizedValuesAsync(nameof(Category), nameKey, languageIds,
            context.CategoryPaths.Values.SelectMany(ids => ids), cancellationToken);
        context.ManufacturerLocalizations = await LoadLocalizedValuesAsync(nameof(Manufacturer), nameKey, languageIds,
            context.ManufacturerNames.Keys, cancellationToken);
        context.TagLocalizations = await LoadLocalizedValuesAsync(nameof(ProductTag), nameKey, languageIds,
            context.TagNames.Keys, cancellationToken);
        context.OptionLocalizedValues = await LoadLocalizedValuesAsync(nameof(SpecificationAttributeOption), nameKey, languageIds,
            context.OptionsById.Keys, cancellationToken);
        context.AttributeLocalizedValues = await LoadLocalizedValuesAsync(nameof(SpecificationAttribute), nameKey, languageIds,
            context.AttributesById.Keys, cancellationToken);
        context.MappingLocalizedValues = await LoadLocalizedValuesAsync(nameof(ProductSpecificationAttribute), [LOCALE_KEY_CUSTOM_VALUE],
            languageIds, specifications.Select(mapping => mapping.Id), cancellationToken);

        return context;
    }
}
