/*
 * Holds the static helpers and nested containers that the partial ProductDocumentBuilder shares
 * across its loading and writing steps. BatchLocalCache stores localized values keyed by entity
 * id, language and locale key, and it answers lookups with the caller's fallback, so untranslated
 * fields read the base value. SpecificationData carries the option and attribute maps that
 * GetSpecificationValues reads. ProductDocumentContext extends it, so one batch context can be
 * passed there directly. ProductParts collects one product's related rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Search.Elastic.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Services.Index;

public partial class ProductDocumentBuilder : IProductDocumentBuilder
{
    /// <summary>
    /// The first alternative removes script and style elements together with their content; the
    /// backreference makes the closing tag match the opening name. The second alternative removes
    /// any other tag but keeps the text between tags. Singleline lets the lazy .*? span line breaks
    /// and stop at the first closing tag.
    /// </summary>
    private static readonly Regex HtmlTagsPattern = new(
        @"<(script|style)[^>]*>.*?</\1>|<[^>]+>",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Runs of commas, semicolons or pipes count as one separator, so "red,,blue|green" splits into
    /// red, blue and green.
    /// </summary>
    private static readonly Regex DetailedFacetSplitter = new(
        @"[,;|]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly JsonWriterOptions DocumentJsonWriterOptions = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Indented = false
    };

    private const decimal TaxDivisor = 4m;

    private static readonly int[] SingleZeroArray = new int[1];

    /// <summary>
    /// Meant for QueryInChunksAsync, where each chunk becomes one IN list in the product query.
    /// </summary>
    private IQueryable<Product> BuildProductBatchQuery(List<int> chunk)
    {
        return _productRepository.Table.Where(product => chunk.Contains(product.Id));
    }

    /// <summary>
    /// Temporary in-memory dictionary with case-insensitive keys.
    /// </summary>
    private sealed class BatchLocalCache
    {
        /// <summary>
        /// Case-insensitive, so locale keys "Name" and "name" share one entry.
        /// </summary>
        private readonly Dictionary<string, string> _cache = new(StringComparer.OrdinalIgnoreCase);

        public void Add(int id, int languageId, string attributeName, string? value)
        {
            // Null or empty values are not stored, so Get returns the fallback instead of a blank
            // translation.
            if (string.IsNullOrEmpty(value))
                return;

            // TryAdd keeps the first value for a key, and later duplicates are ignored.
            _cache.TryAdd(BuildKey(id, languageId, attributeName), value);
        }

        public string? Get(int id, int languageId, string attributeName, string? fallback)
        {
            return _cache.TryGetValue(BuildKey(id, languageId, attributeName), out var value)
                ? value
                : fallback;
        }

        private static string BuildKey(int id, int languageId, string attributeName)
        {
            // Invariant formatting keeps the digits culture-neutral, e.g. id 12, language 2 and
            // "Name" give "12:2:Name".
            return FormattableString.Invariant($"{id}:{languageId}:{attributeName}");
        }
    }

    /// <summary>
    /// One non-deleted category as LoadCategoriesAsync loads it; ParentCategoryId links it to its
    /// parent.
    /// </summary>
    private sealed class CategoryNode
    {
        public string Name { get; set; }
        public int ParentCategoryId { get; set; }
        public bool Published { get; set; }
    }

    private sealed class SpecificationOptionInfo
    {
        public string AttributeName { get; set; }
        public string OptionName { get; set; }
        public string CustomValue { get; set; }
        public int DisplayOrder { get; set; }
        public bool AllowFiltering { get; set; }
    }

    private sealed class BatchData
    {
        public IList<Product> Products { get; set; }
        public IList<int> CategoryIds { get; set; }
        public IList<int> ManufacturerIds { get; set; }
        public IList<int> ProductTagIds { get; set; }
        public IList<ProductSpecificationAttribute> SpecificationAttributes { get; set; }
    }

    /// <summary>
    /// Batch context with prefetched lookups for product-related nop entities.
    /// </summary>
    private sealed class BatchContext
    {
        public List<int> ProductIds { get; set; }
        public bool IsDefaultLanguage { get; set; }
        public ILookup<int, Product> ChildProductsByParent { get; set; }
        public ILookup<int, int> ChildIdsByParent { get; set; }
        public int DefaultLanguageId { get; set; }

        public BatchLocalCache ProductNameCache { get; set; }
        public BatchLocalCache ProductShortDescriptionCache { get; set; }
        public ILookup<int, ProductCategory> ProductCategoriesByProductId { get; set; }
        public Dictionary<int, CategoryNode> CategoriesById { get; set; }
        public Dictionary<int, IList<int>> CategoryPathsById { get; set; }
        public BatchLocalCache CategoryNameCache { get; set; }

        public ILookup<int, ProductManufacturer> ProductManufacturersByProductId { get; set; }
        public Dictionary<int, string> ManufacturerNamesById { get; set; }
        public BatchLocalCache ManufacturerNameCache { get; set; }

        public ILookup<int, ProductProductTagMapping> ProductTagMappingsByProductId { get; set; }
        public Dictionary<int, string> ProductTagNamesById { get; set; }
        public BatchLocalCache ProductTagNameCache { get; set; }

        public ILookup<int, ProductSpecificationAttribute> SpecificationAttributesByProductId { get; set; }
        public Dictionary<int, SpecificationAttributeOption> SpecAttrOptionsById { get; set; }
        public Dictionary<int, SpecificationAttribute> SpecAttributesById { get; set; }
        public BatchLocalCache SpecAttrNameCache { get; set; }
        public BatchLocalCache SpecAttrOptionNameCache { get; set; }
        public BatchLocalCache SpecAttrCustomValueCache { get; set; }
        public ILookup<int, SpecificationOptionInfo> SpecificationOptionsByProductId { get; set; }

        public Dictionary<int, int> ProductStockCache { get; set; }
        public ILookup<int, int> ReviewCountByProductId { get; set; }
        public ILookup<int, int> VisitorsByProductId { get; set; }
        public ILookup<int, ElasticProductStats> StatsByProductId { get; set; }
        public decimal? ExchangeRate { get; set; }
    }

    /// <summary>
    /// Specification options and attributes of a batch, with their localized values.
    /// </summary>
    private class SpecificationData
    {
        /// <summary>
        /// These start empty, so lookups against a context nobody filled find nothing instead of
        /// throwing.
        /// </summary>
        public IDictionary<int, SpecificationAttributeOption> OptionsById { get; set; } = new Dictionary<int, SpecificationAttributeOption>();
        public IDictionary<int, SpecificationAttribute> AttributesById { get; set; } = new Dictionary<int, SpecificationAttribute>();
        public BatchLocalCache OptionLocalizedValues { get; set; } = new();
        public BatchLocalCache MappingLocalizedValues { get; set; } = new();
        public BatchLocalCache AttributeLocalizedValues { get; set; } = new();
    }

    /// <summary>
    /// Everything a batch of documents is built from, loaded once per batch.
    /// </summary>
    private sealed class ProductDocumentContext : SpecificationData
    {
        /// <summary>
        /// The language list and the caches start empty, but the dictionary and lookup properties
        /// after them start null and must be set before they are read.
        /// </summary>
        public List<int> LanguageIds { get; set; } = [];
        public int CategoryRowCount { get; set; }
        public BatchLocalCache ProductLocalizations { get; set; } = new();
        public BatchLocalCache ChildLocalizations { get; set; } = new();
        public BatchLocalCache CategoryLocalizations { get; set; } = new();
        public BatchLocalCache ManufacturerLocalizations { get; set; } = new();
        public BatchLocalCache TagLocalizations { get; set; } = new();
        public IDictionary<int, CategoryNode> Categories { get; set; }
        public IDictionary<int, List<int>> CategoryPaths { get; set; }
        public IDictionary<int, string> ManufacturerNames { get; set; }
        public IDictionary<int, string> TagNames { get; set; }
        public ILookup<int, ProductCategory> CategoryMappings { get; set; }
        public ILookup<int, ProductManufacturer> ManufacturerMappings { get; set; }
        public ILookup<int, ProductProductTagMapping> TagMappings { get; set; }
        public ILookup<int, ProductSpecificationAttribute> SpecificationMappings { get; set; }
        public ILookup<int, Product> Children { get; set; }
        public ILookup<int, int> AssociatedProductIds { get; set; }
        public ILookup<int, int> StoreIds { get; set; }
        public ILookup<int, int> CustomerRoleIds { get; set; }
        public IDictionary<int, int> WarehouseStockByProduct { get; set; }
        public ILookup<int, ProductAttributeCombination> CombinationsByProduct { get; set; }
        public ILookup<int, ElasticProductStats> StatsByProduct { get; set; }
        public decimal? RatingPriorMean { get; set; }
    }

    /// <summary>
    /// The related rows of one product that its document is written from.
    /// </summary>
    private sealed class ProductParts
    {
        /// <summary>
        /// Every list starts empty, so a product without children, categories or specifications
        /// needs no null checks.
        /// </summary>
        public List<Product> Children { get; set; } = [];
        public List<int> CategoryIds { get; set; } = [];
        public List<int> ManufacturerIds { get; set; } = [];
        public List<int> TagIds { get; set; } = [];
        public List<ProductSpecificationAttribute> Specifications { get; set; } = [];
    }
}
