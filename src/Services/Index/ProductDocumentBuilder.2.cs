using System.Buffers;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Nop.Core.Domain.Catalog;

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
        ProductBatchContext context)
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
            node[IndexFields.Lang(IndexFields.Brand, languageId)] = Truncate(brand, 200);

        WriteStringList(
            node,
            IndexFields.Lang(IndexFields.NameNGrams, languageId),
            CodeNormalizer.CompactNGrams(name, 3, 64));
    }

    private JsonObject BuildRootNode(Product product, ProductBatchContext context)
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

        WriteIntList(node, IndexFields.Categories, categoryMappings.Select(mapping => mapping.CategoryId));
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
}
