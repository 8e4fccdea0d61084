/*
 * Turns a batch of product ids into the JSON documents that are bulk-indexed, one per distinct
 * requested id. BuildAsync loads the products in chunks and keeps those that pass IsVisible. For
 * those, BuildContextAsync loads every related row in one pass into a shared
 * ProductDocumentContext. BuildRootNode then reads only from that context to build each product's
 * JsonObject, and AppendLanguageFields adds the text fields for each language. The context must be
 * complete before any node is built, because BuildRootNode indexes straight into its lookups and
 * dictionaries.
 */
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
    /// <summary>
    /// Returns one ProductDocument per distinct requested id; only eligible products carry Json and
    /// Hash, and the rest are returned with Eligible set to false.
    /// </summary>
    public async Task<IList<ProductDocument>> BuildAsync(
        IList<int> productIds,
        IndexMeta meta,
        CancellationToken cancellationToken = default)
    {
        var result = new List<ProductDocument>();
        // A null or empty id list returns an empty list without touching the database.
        if (productIds == null || productIds.Count == 0)
            return result;

        var timer = Stopwatch.StartNew();
        // Duplicates collapse here, so an input of [5, 5, 7] produces exactly two result entries.
        var requestedIds = productIds.Distinct().ToList();
        var languageIds = GetLanguageIds(meta);

        // Ids of zero or below are never queried, but they stay in requestedIds, so they still
        // come back as ineligible entries.
        var loadedProducts = await GetInChunksAsync(requestedIds.Where(id => id > 0), BuildProductBatchQuery, cancellationToken);
        // Sorting by Id fixes the build order regardless of the order the chunked queries returned
        // rows in.
        var eligibleProducts = loadedProducts
            .Where(IsVisible)
            .OrderBy(p => p.Id)
            .ToList();

        var writtenDocuments = new Dictionary<int, ProductDocument>();
        var categoryCount = 0;
        // When nothing is eligible, the whole context load is skipped and every entry becomes
        // ineligible.
        if (eligibleProducts.Any())
        {
            var context = await BuildContextAsync(eligibleProducts, languageIds, cancellationToken);
            // Kept only for the debug log line below.
            categoryCount = context.CategoryRowCount;

            foreach (var product in eligibleProducts)
            {
                // Checked between products, so a cancelled batch throws and returns no partial
                // result.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // Json and Hash are both derived from this same node, so the hash always
                    // matches the serialized text.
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
                    // One product that fails to build fails the whole batch, with the product id
                    // added to the message.
                    throw new InvalidOperationException(
                        $"Product {product.Id} could not be serialized for Elasticsearch: {exception.Message}",
                        exception);
                }
            }
        }

        // Every requested id, eligible or not, produces exactly one entry.
        foreach (var productId in requestedIds)
        {
            // Ids that were not loaded, failed IsVisible or were not positive get an entry with no
            // Json.
            result.Add(
                writtenDocuments.TryGetValue(productId, out var document)
                    ? document
                    : new ProductDocument { ProductId = productId, Eligible = false });
        }

        if (_elasticSearchSettings.showDebugInfo)
        {
            // With no published languages, context.LanguageIds is empty, no per-language fields
            // are written, and the log adds a warning.
            await _zendatraLogger.LogMessageAsync(
                $"[CloudElastic] Built {requestedIds.Count} requested product documents; " +
                $"{eligibleProducts.Count} eligible, " +
                $"context {categoryCount} category rows, languages [{string.Join(",", languageIds)}], " +
                $"{timer.ElapsedMilliseconds} ms." +
                (languageIds.Count == 0 ? " Warning: no published languages were found." : string.Empty));
        }

        return result;
    }

    /// <summary>
    /// Writes the language-suffixed text fields for one language; empty values are left out, not
    /// written as empty strings.
    /// </summary>
    private void AppendLanguageFields(
        JsonObject node,
        Product product,
        ProductParts parts,
        int languageId,
        ProductDocumentContext context)
    {
        // The product's own Name is passed as the last argument to the localization lookup for
        // this language.
        var name = NormalizeWhitespace(context.ProductLocalizations.Get(product.Id, languageId, nameof(Product.Name), product.Name));
        // Callers can test for a missing name by the absence of the field, since empty names are
        // never written.
        if (name.Length > 0)
            node[IndexFields.Lang(IndexFields.Name, languageId)] = name;

        // Materialized because it is reused below for the brand sort field. The ManufacturerNames
        // indexer cannot throw here, because BuildRootNode kept only ids present in that
        // dictionary.
        var manufacturerNames = parts.ManufacturerIds
            .Select(id => NormalizeWhitespace(context.ManufacturerLocalizations.Get(
                id,
                languageId,
                nameof(Manufacturer.Name),
                context.ManufacturerNames[id])))
            .ToList();
        SetStrings(node, IndexFields.Lang(IndexFields.Brand, languageId), manufacturerNames);

        // CategoryIds is the parent-expanded path. Only categories that were loaded and are
        // published are named, and TryGetValue guards the indexer that follows.
        SetStrings(
            node,
            IndexFields.Lang(IndexFields.Categories, languageId),
            parts.CategoryIds
                .Where(id => context.Categories.TryGetValue(id, out var category) && category.Published)
                .Select(id => NormalizeWhitespace(context.CategoryLocalizations.Get(
                    id,
                    languageId,
                    nameof(Category.Name),
                    context.Categories[id].Name))));

        // Tags whose name rows were not loaded are skipped, so the TagNames indexer stays safe.
        SetStrings(
            node,
            IndexFields.Lang(IndexFields.Tags, languageId),
            parts.TagIds
                .Where(id => context.TagNames.ContainsKey(id))
                .Select(id => NormalizeWhitespace(context.TagLocalizations.Get(
                    id,
                    languageId,
                    nameof(ProductTag.Name),
                    context.TagNames[id]))));

        SetStrings(
            node,
            IndexFields.Lang(IndexFields.Specs, languageId),
            GetSpecificationValues(parts.Specifications, languageId, context));

        // Meta keywords are indexed only when the SearchMetaKeywords setting is on.
        if (_elasticSearchSettings.SearchMetaKeywords)
        {
            SetStrings(
                node,
                IndexFields.Lang(IndexFields.Keywords, languageId),
                SplitKeywords(context.ProductLocalizations.Get(
                    product.Id,
                    languageId,
                    nameof(Product.MetaKeywords),
                    product.MetaKeywords)));
        }

        // Child names; for non-grouped products Children is empty, so nothing is added.
        SetStrings(
            node,
            IndexFields.Lang(IndexFields.Variants, languageId),
            parts.Children.Select(child => NormalizeWhitespace(context.ChildLocalizations.Get(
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

        // Full descriptions are stripped of HTML and passed to Truncate with a limit of 5000.
        var fullDescription = Truncate(
            StripHtml(context.ProductLocalizations.Get(
                product.Id,
                languageId,
                nameof(Product.FullDescription),
                product.FullDescription)),
            5000);
        if (fullDescription.Length > 0)
            node[IndexFields.Lang(IndexFields.FullDescription, languageId)] = fullDescription;

        // The sort copy of the name is passed to Truncate with a limit of 200 and is written only
        // when a name exists.
        if (name.Length > 0)
            node[IndexFields.Lang(IndexFields.NameSort, languageId)] = Truncate(name, 200);

        // The first non-empty manufacturer name in mapping display order wins; for names ["",
        // "Acme"] the brand is "Acme".
        var brand = manufacturerNames.FirstOrDefault(manufacturerName => manufacturerName.Length > 0);
        if (!string.IsNullOrEmpty(brand))
            node[IndexFields.Lang(IndexFields.BrandSort, languageId)] = Truncate(brand, 200);

        // Called with the name even when it is empty.
        SetStrings(
            node,
            IndexFields.Lang(IndexFields.NameCompact, languageId),
            CodeNormalizer.CompactNGrams(name, 3, 64));
    }

    /// <summary>
    /// Builds the language-neutral part of one product's document from the preloaded context, then
    /// appends the fields for each language.
    /// </summary>
    private JsonObject BuildRootNode(Product product, ProductDocumentContext context)
    {
        // Grouped products take their children, child ids, display price and stock state from
        // their associated products.
        var isGrouped = product.ProductTypeId == (int)ProductType.GroupedProduct;
        // ILookup indexers return an empty sequence for a missing key, so products with no
        // mappings get empty lists here.
        var categoryMappings = context.CategoryMappings[product.Id].ToList();
        var manufacturerMappings = context.ManufacturerMappings[product.Id].ToList();
        var parts = new ProductParts
        {
            Children = isGrouped
                ? context.Children[product.Id].ToList()
                : []
        };
        // BuildContextAsync gives every batch product a path entry; the TryGetValue fallback only
        // covers products outside that batch.
        parts.CategoryIds = context.CategoryPaths.TryGetValue(product.Id, out var categoryIds)
            ? categoryIds
            : new List<int>();
        // Unlike the ManufacturerIds field below, which takes every mapping, this list keeps only
        // manufacturers whose names were loaded (published and not deleted).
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
            [IndexFields.ProductType] = product.ProductTypeId,
            [IndexFields.ParentGroupedProductId] = product.ParentGroupedProductId
        };

        if (isGrouped)
            SetIds(node, IndexFields.ChildIds, context.AssociatedProductIds[product.Id]);

        // Products not limited to stores get an array holding only zero instead of their store
        // mapping ids; ACL follows the same rule with customer roles.
        node[IndexFields.StoreIds] = product.LimitedToStores
            ? ToSortedArray(context.StoreIds[product.Id])
            : ToSortedArray(SingleZeroArray);
        node[IndexFields.Acl] = product.SubjectToAcl
            ? ToSortedArray(context.CustomerRoleIds[product.Id])
            : ToSortedArray(SingleZeroArray);
        // Both flags are written as true on every document built here, because ineligible products
        // get no document at all.
        node[IndexFields.VisibleIndividually] = true;
        node[IndexFields.Published] = true;
        SetDate(node, IndexFields.AvailableFrom, product.AvailableStartDateTimeUtc);
        SetDate(node, IndexFields.AvailableTo, product.AvailableEndDateTimeUtc);
        node[IndexFields.MarkAsNew] = product.MarkAsNew;
        SetDate(node, IndexFields.NewFrom, product.MarkAsNewStartDateTimeUtc);
        SetDate(node, IndexFields.NewTo, product.MarkAsNewEndDateTimeUtc);
        node[IndexFields.CreatedOn] = FormatDate(product.CreatedOnUtc);
        node[IndexFields.NewestOn] = FormatDate(GetNewestDate(product));
        node[IndexFields.Price] = product.Price;

        // Computed from the children when grouped; the sort field is omitted when no value comes
        // back.
        var displayPrice = GetDisplayPrice(product, isGrouped, parts.Children);
        if (displayPrice.HasValue)
            node[IndexFields.PriceSort] = displayPrice.Value;

        if (product.OldPrice > decimal.Zero)
            node[IndexFields.OldPrice] = product.OldPrice;

        // OldPrice 20 and Price 15 gives true; Price 0 is never on sale, whatever OldPrice is.
        node[IndexFields.OnSale] = product.OldPrice > product.Price && product.Price > decimal.Zero;
        // A grouped product is in stock if any child is, so a grouped product with no published
        // children is out of stock.
        node[IndexFields.InStock] = isGrouped
            ? parts.Children.Any(child => IsInStock(child, context))
            : IsInStock(product, context);

        SetIds(node, IndexFields.CategoryIds, categoryMappings.Select(mapping => mapping.CategoryId));
        // Same ids as above, minus the mappings flagged as featured.
        SetIds(
            node,
            IndexFields.CategoryIdsNotFeatured,
            categoryMappings
                .Where(mapping => !mapping.IsFeaturedProduct)
                .Select(mapping => mapping.CategoryId));
        // Unlike CategoryIds, this holds the parent-expanded path.
        SetIds(node, IndexFields.CategoryPath, parts.CategoryIds);
        SetMappings(
            node,
            IndexFields.CategoryPositions,
            IndexFields.NestedCategoryId,
            categoryMappings.Select(mapping => (
                mapping.CategoryId,
                mapping.DisplayOrder,
                mapping.IsFeaturedProduct)));

        SetIds(
            node,
            IndexFields.ManufacturerIds,
            manufacturerMappings.Select(mapping => mapping.ManufacturerId));
        SetIds(
            node,
            IndexFields.ManufacturerIdsNotFeatured,
            manufacturerMappings
                .Where(mapping => !mapping.IsFeaturedProduct)
                .Select(mapping => mapping.ManufacturerId));
        SetMappings(
            node,
            IndexFields.ManufacturerPositions,
            IndexFields.NestedManufacturerId,
            manufacturerMappings.Select(mapping => (
                mapping.ManufacturerId,
                mapping.DisplayOrder,
                mapping.IsFeaturedProduct)));

        SetIds(node, IndexFields.TagIds, parts.TagIds);
        SetIds(
            node,
            IndexFields.SpecOptionIds,
            parts.Specifications
                .Where(mapping => mapping.AllowFiltering)
                .Select(mapping => mapping.SpecificationAttributeOptionId));
        SetIds(
            node,
            IndexFields.SpecOptionIdsAll,
            parts.Specifications.Select(mapping => mapping.SpecificationAttributeOptionId));
        // Options that were not loaded contribute an attribute id of 0.
        SetIds(
            node,
            IndexFields.SpecAttributeIds,
            parts.Specifications.Select(mapping =>
                context.OptionsById.TryGetValue(
                    mapping.SpecificationAttributeOptionId,
                    out var specificationOption)
                    ? specificationOption.SpecificationAttributeId
                    : 0));

        AddStats(node, product, context);
        AddCodes(node, product, parts.Children, context);

        // Language fields follow the order of context.LanguageIds.
        foreach (var languageId in context.LanguageIds)
            AppendLanguageFields(node, product, parts, languageId, context);

        return node;
    }

    private static string Serialize(JsonObject root)
    {
        // The 16 KB is only a starting capacity; the buffer grows for larger documents.
        var buffer = new ArrayBufferWriter<byte>(16 * 1024);
        // Disposing the writer at the end of the using block flushes it; reading WrittenSpan
        // before that could miss buffered bytes.
        using (var writer = new Utf8JsonWriter(buffer, DocumentJsonWriterOptions))
            root.WriteTo(writer);

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// Loads, for a batch of eligible products, every related row their documents are written from.
    /// </summary>
    private async Task<ProductDocumentContext> BuildContextAsync(IList<Product> products, List<int> languageIds, CancellationToken cancellationToken)
    {
        var productIds = products.Select(product => product.Id).ToList();
        var context = new ProductDocumentContext { LanguageIds = languageIds };

        // Loads the published, non-deleted products whose parent is in the batch, whether or not
        // that parent is grouped.
        var children = await GetInChunksAsync(productIds, ids => _productRepository.Table
            .Where(child => ids.Contains(child.ParentGroupedProductId) && child.Published && !child.Deleted), cancellationToken);
        // Ordering before the lookups are built keeps each parent's children in display order.
        children = children.OrderBy(child => child.DisplayOrder).ThenBy(child => child.Id).ToList();
        context.Children = children.ToLookup(child => child.ParentGroupedProductId);
        context.AssociatedProductIds = children.ToLookup(child => child.ParentGroupedProductId, child => child.Id);
        // Children are included so that their attribute combinations and localized names are
        // loaded too.
        var productAndChildIds = productIds.Concat(children.Select(child => child.Id)).ToList();

        // Takes no ids; the loaded categories are used both to expand category paths and to name
        // them.
        var categories = await LoadCategoriesAsync(cancellationToken);
        var categoryMappings = await GetInChunksAsync(productIds, ids => _productCategoryRepository.Table
            .Where(mapping => ids.Contains(mapping.ProductId)), cancellationToken);
        context.Categories = categories;
        context.CategoryRowCount = categories.Count;
        // Sorting before grouping makes each product's mappings come out in DisplayOrder.
        context.CategoryMappings = categoryMappings.OrderBy(mapping => mapping.DisplayOrder).ToLookup(mapping => mapping.ProductId);
        // Every batch product gets an entry, even one with no category mappings.
        context.CategoryPaths = productIds.ToDictionary(id => id,
            id => ExpandWithParents(context.CategoryMappings[id].Select(mapping => mapping.CategoryId), categories).ToList());

        var manufacturerMappings = await GetInChunksAsync(productIds, ids => _productManufacturerRepository.Table
            .Where(mapping => ids.Contains(mapping.ProductId)), cancellationToken);
        // Only published, non-deleted manufacturers are loaded, so ManufacturerNames can hold
        // fewer ids than the mappings.
        var manufacturers = await GetInChunksAsync(manufacturerMappings.Select(mapping => mapping.ManufacturerId), ids => _manufacturerRepository.Table
            .Where(manufacturer => ids.Contains(manufacturer.Id) && manufacturer.Published && !manufacturer.Deleted), cancellationToken);
        context.ManufacturerMappings = manufacturerMappings.OrderBy(mapping => mapping.DisplayOrder).ToLookup(mapping => mapping.ProductId);
        context.ManufacturerNames = manufacturers.ToDictionary(manufacturer => manufacturer.Id, manufacturer => manufacturer.Name);

        var tagMappings = await GetInChunksAsync(productIds, ids => _productTagMappingRepository.Table
            .Where(mapping => ids.Contains(mapping.ProductId)), cancellationToken);
        // Tags are loaded without a published filter.
        var tags = await GetInChunksAsync(tagMappings.Select(mapping => mapping.ProductTagId), ids => _productTagRepository.Table
            .Where(tag => ids.Contains(tag.Id)), cancellationToken);
        context.TagMappings = tagMappings.ToLookup(mapping => mapping.ProductId);
        context.TagNames = tags.ToDictionary(tag => tag.Id, tag => tag.Name);

        var specifications = await GetInChunksAsync(productIds, ids => _productSpecificationAttributeRepository.Table
            .Where(mapping => ids.Contains(mapping.ProductId)), cancellationToken);
        // Options are loaded from the mapped option ids, then attributes from those options, so
        // each query depends on the one before.
        var options = await GetInChunksAsync(specifications.Select(mapping => mapping.SpecificationAttributeOptionId), ids => _specificationAttributeOptionRepository.Table
            .Where(option => ids.Contains(option.Id)), cancellationToken);
        var attributes = await GetInChunksAsync(options.Select(option => option.SpecificationAttributeId), ids => _specificationAttributeRepository.Table
            .Where(attribute => ids.Contains(attribute.Id)), cancellationToken);
        context.SpecificationMappings = specifications.OrderBy(mapping => mapping.DisplayOrder).ToLookup(mapping => mapping.ProductId);
        context.OptionsById = options.ToDictionary(option => option.Id);
        context.AttributesById = attributes.ToDictionary(attribute => attribute.Id);

        // Store and ACL rows are shared across entity types, so they are filtered to the Product
        // entity name as well as the ids.
        var storeMappings = await GetInChunksAsync(productIds, ids => _storeMappingRepository.Table
            .Where(mapping => mapping.EntityName == nameof(Product) && ids.Contains(mapping.EntityId)), cancellationToken);
        var aclRecords = await GetInChunksAsync(productIds, ids => _aclRecordRepository.Table
            .Where(record => record.EntityName == nameof(Product) && ids.Contains(record.EntityId)), cancellationToken);
        context.StoreIds = storeMappings.ToLookup(mapping => mapping.EntityId, mapping => mapping.StoreId);
        context.CustomerRoleIds = aclRecords.ToLookup(record => record.EntityId, record => record.CustomerRoleId);

        // Warehouse rows are loaded only for products and children that use multiple warehouses.
        var warehouseIds = products.Concat(children).Where(product => product.UseMultipleWarehouses).Select(product => product.Id);
        var inventories = await GetInChunksAsync(warehouseIds, ids => _productWarehouseInventoryRepository.Table
            .Where(inventory => ids.Contains(inventory.ProductId)), cancellationToken);
        var combinations = await GetInChunksAsync(productAndChildIds, ids => _productAttributeCombinationRepository.Table
            .Where(combination => ids.Contains(combination.ProductId)), cancellationToken);
        // Available stock is summed across warehouses; rows of 10 stock with 2 reserved and 5
        // stock with 0 reserved give 13.
        context.WarehouseStockByProduct = inventories.GroupBy(inventory => inventory.ProductId)
            .ToDictionary(group => group.Key, group => group.Sum(inventory => inventory.StockQuantity - inventory.ReservedQuantity));
        context.CombinationsByProduct = combinations.ToLookup(combination => combination.ProductId);

        context.StatsByProduct = await LoadStatsAsync(productIds);
        // Needs StatsByProduct first, so it must follow the stats load.
        context.RatingPriorMean = await GetFallbackRatingMeanAsync(context.StatsByProduct, products);

        var nameKey = new List<string> { LOCALE_KEY_NAME };
        // One load covers both batch products and children, so the same result serves both
        // localization slots.
        context.ProductLocalizations = context.ChildLocalizations = await LoadLocalizedValuesAsync(nameof(Product),
            [LOCALE_KEY_NAME, LOCALE_KEY_SHORT_DESCRIPTION, LOCALE_KEY_FULL_DESCRIPTION, LOCALE_KEY_META_KEYWORDS],
            languageIds, productAndChildIds, cancellationToken);
        // Category names are loaded for the expanded path ids, parents included, matching what
        // AppendLanguageFields names.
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
        // Custom values are localized per specification mapping row, keyed by the mapping's Id.
        context.MappingLocalizedValues = await LoadLocalizedValuesAsync(nameof(ProductSpecificationAttribute), [LOCALE_KEY_CUSTOM_VALUE],
            languageIds, specifications.Select(mapping => mapping.Id), cancellationToken);

        return context;
    }
}
