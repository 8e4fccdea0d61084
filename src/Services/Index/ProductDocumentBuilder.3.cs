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
    private static readonly Regex HtmlTagsPattern = new(
        @"<(script|style)[^>]*>.*?</\1>|<[^>]+>",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    private static readonly Regex DetailedFacetSplitter = new(
        @"[,;|]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly JsonWriterOptions DetailedFacetJsonWriterOptions = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Indented = false
    };

    private const decimal TaxDivisor = 4m;

    private static readonly int[] SingleZeroArray = new int[1];

    private IQueryable<Product> BuildProductBatchQuery(List<int> chunk)
    {
        return eic.Table.Where(product => chunk.Contains(product.Id));
    }

    /// <summary>
    /// Temporary in-memory dictionary with case-insensitive keys.
    /// </summary>
    private sealed class BatchLocalCache
    {
        private readonly Dictionary<string, string> _cache = new(StringComparer.OrdinalIgnoreCase);

        public void Add(int id, int languageId, string attributeName, string? value)
        {
            if (string.IsNullOrEmpty(value))
                return;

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
            return FormattableString.Invariant($"{id}:{languageId}:{attributeName}");
        }
    }

    private sealed class CategoryInfo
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
        public Dictionary<int, CategoryInfo> CategoriesById { get; set; }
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
}
