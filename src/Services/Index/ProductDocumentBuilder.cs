/*
 * Provides the helpers that turn catalog products and their loaded associations into JSON index
 * documents. Association rows are fetched in sorted, deduplicated ID chunks, and a context object
 * passed into the stock, stats and code methods supplies per-product lookups for combinations,
 * warehouse stock and store stats. Those lookups are indexed directly by product ID, so they must
 * hold an entry for every product the methods see. Product values are turned into document fields
 * here: visibility, display price, stock, Bayesian rating, cleaned text, UTC dates, and ID, string
 * and mapping arrays. Array fields are written only when at least one value survives filtering, so
 * an empty result leaves the field out of the document.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Services.Index
{
    public partial class ProductDocumentBuilder : IProductDocumentBuilder
    {
        /// <summary>
        /// Read on every call for the newest-date source and the rating prior and minimum-review
        /// settings, so setting changes affect documents built afterwards.
        /// </summary>
        private readonly ElasticSearchSettings _elasticSearchSettings;
        private readonly Logger.ZENDATRALogger _zendatraLogger;
        private readonly IRepository<Nop.Core.Domain.Security.AclRecord> _aclRecordRepository;
        private readonly IRepository<Nop.Core.Domain.Catalog.Category> _categoryRepository;
        private readonly IRepository<Nop.Core.Domain.Localization.LocalizedProperty> _localizedPropertyRepository;
        private readonly IRepository<Nop.Core.Domain.Catalog.Manufacturer> _manufacturerRepository;
        private readonly IRepository<Nop.Core.Domain.Catalog.Product> _productRepository;
        private readonly IRepository<Nop.Core.Domain.Catalog.ProductAttributeCombination> _productAttributeCombinationRepository;
        private readonly IRepository<Nop.Core.Domain.Catalog.ProductCategory> _productCategoryRepository;
        private readonly IRepository<Nop.Core.Domain.Catalog.ProductManufacturer> _productManufacturerRepository;
        private readonly IRepository<Nop.Core.Domain.Catalog.ProductProductTagMapping> _productTagMappingRepository;
        private readonly IRepository<Nop.Core.Domain.Catalog.ProductSpecificationAttribute> _productSpecificationAttributeRepository;
        private readonly IRepository<Nop.Core.Domain.Catalog.ProductTag> _productTagRepository;
        private readonly IRepository<Nop.Core.Domain.Catalog.ProductWarehouseInventory> _productWarehouseInventoryRepository;
        private readonly IRepository<Nop.Core.Domain.Catalog.SpecificationAttribute> _specificationAttributeRepository;
        private readonly IRepository<Nop.Core.Domain.Catalog.SpecificationAttributeOption> _specificationAttributeOptionRepository;
        private readonly IRepository<Nop.Core.Domain.Stores.StoreMapping> _storeMappingRepository;
        private readonly IStatsService _statsService;
        /// <summary>
        /// Maximum number of IDs sent in one query by GetInChunksAsync.
        /// </summary>
        private const int IN_ID_CHUNK = 1000;
        private const int LOCALIZED_ROW_CHUNK = 5000;
        private const int LOCALIZED_ROW_RETRIES = 200;
        /// <summary>
        /// Upper bound on the entries kept in each code and GTIN array built by AddCodes.
        /// </summary>
        private const int DOCUMENT_ARRAY_LIMIT = 1000;
        /// <summary>
        /// Caps how many parent steps ExpandWithParents follows from one category, so a cyclic or
        /// very deep parent chain cannot loop forever.
        /// </summary>
        private const int MAX_INHERITANCE_DEPTH = 100;
        private const string LOCALE_KEY_NAME = "Name";
        private const string LOCALE_KEY_SHORT_DESCRIPTION = "ShortDescription";
        private const string LOCALE_KEY_FULL_DESCRIPTION = "FullDescription";
        private const string LOCALE_KEY_META_KEYWORDS = "MetaKeywords";
        private const string LOCALE_KEY_CUSTOM_VALUE = "CustomValue";

        public ProductDocumentBuilder(ElasticSearchSettings elasticSearchSettings,
            Logger.ZENDATRALogger zendatraLogger,
            IRepository<Nop.Core.Domain.Security.AclRecord> aclRecordRepository,
            IRepository<Nop.Core.Domain.Catalog.Category> categoryRepository,
            IRepository<Nop.Core.Domain.Localization.LocalizedProperty> localizedPropertyRepository,
            IRepository<Nop.Core.Domain.Catalog.Manufacturer> manufacturerRepository,
            IRepository<Nop.Core.Domain.Catalog.Product> productRepository,
            IRepository<Nop.Core.Domain.Catalog.ProductAttributeCombination> productAttributeCombinationRepository,
            IRepository<Nop.Core.Domain.Catalog.ProductCategory> productCategoryRepository,
            IRepository<Nop.Core.Domain.Catalog.ProductManufacturer> productManufacturerRepository,
            IRepository<Nop.Core.Domain.Catalog.ProductProductTagMapping> productTagMappingRepository,
            IRepository<Nop.Core.Domain.Catalog.ProductSpecificationAttribute> productSpecificationAttributeRepository,
            IRepository<Nop.Core.Domain.Catalog.ProductTag> productTagRepository,
            IRepository<Nop.Core.Domain.Catalog.ProductWarehouseInventory> productWarehouseInventoryRepository,
            IRepository<Nop.Core.Domain.Catalog.SpecificationAttribute> specificationAttributeRepository,
            IRepository<Nop.Core.Domain.Catalog.SpecificationAttributeOption> specificationAttributeOptionRepository,
            IRepository<Nop.Core.Domain.Stores.StoreMapping> storeMappingRepository,
            IStatsService statsService)
        {
            _elasticSearchSettings = elasticSearchSettings;
            _zendatraLogger = zendatraLogger;
            _aclRecordRepository = aclRecordRepository;
            _categoryRepository = categoryRepository;
            _localizedPropertyRepository = localizedPropertyRepository;
            _manufacturerRepository = manufacturerRepository;
            _productRepository = productRepository;
            _productAttributeCombinationRepository = productAttributeCombinationRepository;
            _productCategoryRepository = productCategoryRepository;
            _productManufacturerRepository = productManufacturerRepository;
            _productTagMappingRepository = productTagMappingRepository;
            _productSpecificationAttributeRepository = productSpecificationAttributeRepository;
            _productTagRepository = productTagRepository;
            _productWarehouseInventoryRepository = productWarehouseInventoryRepository;
            _specificationAttributeRepository = specificationAttributeRepository;
            _specificationAttributeOptionRepository = specificationAttributeOptionRepository;
            _storeMappingRepository = storeMappingRepository;
            _statsService = statsService;
        }

        /// <summary>
        /// Deduplicates and sorts the IDs, then runs one query per slice of at most IN_ID_CHUNK
        /// IDs, one after another, and appends every result. For example, 2500 distinct IDs give
        /// three queries of 1000, 1000 and 500 IDs. Empty input runs no query and returns an empty
        /// list. An input that is already a HashSet is used as it is rather than copied.
        /// </summary>
        private static async Task<List<TAssociation>> GetInChunksAsync<TAssociation>(IEnumerable<int> ids, Func<List<int>, IQueryable<TAssociation>> buildQuery, CancellationToken cancellationToken)
        {
            var idSet = ids as HashSet<int>;
            var idList = (idSet ?? new HashSet<int>(ids)).OrderBy(id => id).ToList();
            var associations = new List<TAssociation>();
            for (var i = 0; i < idList.Count; i += IN_ID_CHUNK)
            {
                // Checked before each chunk, so cancellation stops the loop between queries; rows
                // from queries already finished are discarded.
                cancellationToken.ThrowIfCancellationRequested();
                var chunk = idList.GetRange(i, Math.Min(IN_ID_CHUNK, idList.Count - i));
                associations.AddRange(await buildQuery(chunk).ToListAsync());
            }
            return associations;
        }

        /// <summary>
        /// A product counts as visible only if it is published, not deleted and visible
        /// individually; failing any one of the three hides it.
        /// </summary>
        private static bool IsVisible(Nop.Core.Domain.Catalog.Product product)
        {
            return product.Published && !product.Deleted && product.VisibleIndividually;
        }

        private static bool IsKnownSourceId(int sourceId)
        {
            // Accepts exactly the two values 10 and 20; every other ID is treated as unknown.
            return sourceId == 10 || sourceId == 20;
        }

        /// <summary>
        /// Returns the index's language IDs with non-positive values and repeats removed, keeping
        /// first-seen order: [2, 0, 2, 1] becomes [2, 1]. A null meta or a null list gives an empty
        /// list.
        /// </summary>
        private static List<int> GetLanguageIds(IndexMeta indexMeta)
        {
            var languageIds = new List<int>();
            if (indexMeta?.LanguageIds == null)
                return languageIds;

            foreach (var languageId in indexMeta.LanguageIds)
            {
                if (languageId > 0 && !languageIds.Contains(languageId))
                    languageIds.Add(languageId);
            }
            return languageIds;
        }

        /// <summary>
        /// Adds each positive input ID and then walks up its parent chain, adding each ancestor
        /// that exists in nodes. For example, with 5 under 3 under 1, input [5] returns [1, 3, 5].
        /// An ID missing from nodes is kept but not expanded.
        /// </summary>
        private static IList<int> ExpandWithParents(IEnumerable<int> ids, IDictionary<int, CategoryNode> nodes)
        {
            var result = new HashSet<int>();
            foreach (var id in ids)
            {
                if (id <= 0 || !result.Add(id))
                    continue;

                var currentId = id;
                var depth = 0;
                // The walk ends at a root, at a parent that is not in nodes, after
                // MAX_INHERITANCE_DEPTH steps, or at a parent already in the result. In that last
                // case the parent's own ancestors were added when it was first reached, and a
                // cycle cannot repeat.
                while (depth++ < MAX_INHERITANCE_DEPTH
                       && nodes.TryGetValue(currentId, out var node)
                       && node.ParentCategoryId > 0
                       && nodes.ContainsKey(node.ParentCategoryId)
                       && result.Add(node.ParentCategoryId))
                {
                    currentId = node.ParentCategoryId;
                }
            }
            return result.OrderBy(id => id).ToList();
        }

        /// <summary>
        /// Uses the mark-as-new start date when the setting selects it and the date is set, and
        /// otherwise falls back to the creation date.
        /// </summary>
        private DateTime GetNewestDate(Nop.Core.Domain.Catalog.Product product)
        {
            if (_elasticSearchSettings.NewestDateSourceId == (int)NewestDateSource.MarkAsNewStartOrCreatedOn)
                return product.MarkAsNewStartDateTimeUtc ?? product.CreatedOnUtc;

            return product.CreatedOnUtc;
        }

        /// <summary>
        /// Returns null when the price is not fixed, either because it is call-for-price or
        /// customer-entered. A grouped product ignores its own price and takes the lowest price
        /// among children whose price is fixed. For example, children at 10, at 7 and at 5 with
        /// call-for-price give 7. It is null when no child qualifies.
        /// </summary>
        private static decimal? GetDisplayPrice(Nop.Core.Domain.Catalog.Product product, bool isGrouped, IList<Nop.Core.Domain.Catalog.Product> children)
        {
            if (product.CallForPrice || product.CustomerEntersPrice)
                return null;

            if (!isGrouped)
                return product.Price;

            var prices = children
                .Where(child => !child.CallForPrice && !child.CustomerEntersPrice)
                .Select(child => child.Price)
                .ToList();
            if (!prices.Any())
                return null;

            return prices.Min();
        }

        /// <summary>
        /// Under ManageStock, a product with quantity above zero is in stock, and so is one that
        /// allows any kind of backorder, even at zero. Under ManageStockByAttributes it needs one
        /// combination with stock or with out-of-stock orders allowed, so a product with no
        /// combinations is out of stock. Any other inventory method always counts as in stock.
        /// </summary>
        private static bool IsInStock(Nop.Core.Domain.Catalog.Product product, ProductDocumentContext context)
        {
            switch (product.ManageInventoryMethod)
            {
                case Nop.Core.Domain.Catalog.ManageInventoryMethod.ManageStock:
                {
                    var stockQuantity = product.StockQuantity;
                    // With multiple warehouses, the product's own quantity is replaced by the
                    // value from the context, and a product missing from it counts as zero.
                    if (product.UseMultipleWarehouses)
                        stockQuantity = context.WarehouseStockByProduct.TryGetValue(product.Id, out var warehouseStock) ? warehouseStock : 0;
                    return stockQuantity > 0 || product.BackorderMode != Nop.Core.Domain.Catalog.BackorderMode.NoBackorders;
                }
                case Nop.Core.Domain.Catalog.ManageInventoryMethod.ManageStockByAttributes:
                    return context.CombinationsByProduct[product.Id]
                        .Any(combination => combination.StockQuantity > 0 || combination.AllowOutOfStockOrders);
                default:
                    return true;
            }
        }

        private int GetRatingMinReviews()
        {
            // Clamped to at least 1, so a product with no approved reviews never gets a Bayesian
            // rating.
            return Math.Max(1, _elasticSearchSettings.RatingMinReviews);
        }

        /// <summary>
        /// Blends the prior mean, weighted by the configured prior count, with the product's review
        /// sum: (prior * mean + sum) / (prior + reviews), rounded to four places. For example,
        /// prior 5, mean 4, sum 9 and 2 reviews give 29 / 7 = 4.1429. A negative prior is clamped
        /// to zero, which gives the plain average. The denominator is never zero because at least
        /// one review is required.
        /// </summary>
        private decimal? GetRatingBayes(Nop.Core.Domain.Catalog.Product product, decimal? priorMean)
        {
            if (!priorMean.HasValue || product.ApprovedTotalReviews < GetRatingMinReviews())
                return null;

            var prior = Math.Max(decimal.Zero, _elasticSearchSettings.RatingPrior);
            return Math.Round((prior * priorMean.Value + product.ApprovedRatingSum) / (prior + product.ApprovedTotalReviews), 4);
        }

        /// <summary>
        /// Splits on commas and semicolons and cleans each piece. A piece made only of spaces
        /// survives the split and comes out as an empty string.
        /// </summary>
        private static IEnumerable<string> SplitKeywords(string keywords)
        {
            if (string.IsNullOrWhiteSpace(keywords))
                return Enumerable.Empty<string>();

            return keywords.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(NormalizeWhitespace);
        }

        /// <summary>
        /// Removes tags first and decodes entities after, so encoded markup such as
        /// &amp;lt;b&amp;gt; ends up as literal text instead of being stripped. Each step is
        /// skipped when its trigger character is absent.
        /// </summary>
        private static string StripHtml(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
                return string.Empty;

            var text = html;
            if (text.Contains('<'))
            {
                text = HtmlTagsPattern.Replace(text, "");
                text = HtmlTagsPattern.Replace(text, "");
            }
            if (text.Contains('&'))
                text = WebUtility.HtmlDecode(text);

            return NormalizeWhitespace(text);
        }

        /// <summary>
        /// Collapses every run of whitespace or control characters into one space and drops leading
        /// and trailing ones, because a space is written only before a later visible character. For
        /// example, "  a \t\n b  " becomes "a b". Soft hyphens, zero-width spaces, BOMs and
        /// unpaired surrogates are removed without affecting spacing.
        /// </summary>
        private static string NormalizeWhitespace(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            var builder = new StringBuilder(value.Length);
            var pendingSpace = false;
            for (var i = 0; i < value.Length; i++)
            {
                var ch = value[i];
                if (char.IsWhiteSpace(ch) || char.IsControl(ch))
                {
                    // Set only once something has been written, which is what drops leading
                    // whitespace.
                    pendingSpace = builder.Length > 0;
                    continue;
                }

                if (ch is '\u00AD' or '\u200B' or '\uFEFF')
                    continue;

                var isSurrogatePair = char.IsHighSurrogate(ch) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]);
                if (char.IsSurrogate(ch) && !isSurrogatePair)
                    continue;

                if (pendingSpace)
                {
                    builder.Append(' ');
                    pendingSpace = false;
                }
                builder.Append(ch);
                if (isSurrogatePair)
                    builder.Append(value[++i]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Cuts to maxLength characters, but stops one short when the last kept character would be
        /// a high surrogate, and then trims trailing spaces. For example, "abc" followed by an
        /// emoji with maxLength 4 gives "abc". maxLength must be positive whenever the value is
        /// longer than it. Null becomes an empty string.
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
                return value ?? string.Empty;

            var length = char.IsHighSurrogate(value[maxLength - 1]) ? maxLength - 1 : maxLength;
            return value.Substring(0, length).TrimEnd();
        }

        private static string FormatDate(DateTime value)
        {
            // Local times are converted to UTC, while Unspecified values are relabelled as UTC
            // without shifting. The output has second precision, and fractional seconds are
            // dropped.
            var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        private static void SetDate(JsonObject document, string field, DateTime? value)
        {
            if (value.HasValue)
                document[field] = FormatDate(value.Value);
        }

        /// <summary>
        /// Removes duplicates and sorts ascending, so the same ID set always gives the same array.
        /// </summary>
        private static JsonArray ToSortedArray(IEnumerable<int> ids)
        {
            var array = new JsonArray();
            foreach (var id in ids.Distinct().OrderBy(id => id))
                array.Add(JsonValue.Create(id));
            return array;
        }

        private static void SetIds(JsonObject document, string field, IEnumerable<int> ids)
        {
            // Drops non-positive IDs and leaves the field out entirely when none remain.
            var array = ToSortedArray(ids.Where(value => value > 0));
            if (array.Count > 0)
                document[field] = array;
        }

        /// <summary>
        /// Keeps the input order and removes case-insensitive duplicates, keeping the first
        /// spelling. Null and empty values are skipped, and an empty result leaves the field unset.
        /// </summary>
        private static void SetStrings(JsonObject document, string field, IEnumerable<string> values)
        {
            var array = new JsonArray();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in values)
            {
                if (!string.IsNullOrEmpty(value) && seen.Add(value))
                    array.Add(JsonValue.Create(value));
            }
            if (array.Count > 0)
                document[field] = array;
        }

        /// <summary>
        /// Writes one nested object per mapping with its ID, display order and flag, skipping
        /// non-positive IDs. Duplicates are not removed here.
        /// </summary>
        private static void SetMappings(JsonObject document, string field, string idField, IEnumerable<(int Id, int DisplayOrder, bool Flag)> mappings)
        {
            var array = new JsonArray();
            foreach (var mapping in mappings)
            {
                if (mapping.Id <= 0)
                    continue;

                array.Add(new JsonObject
                {
                    [idField] = mapping.Id,
                    [IndexFields.NestedPosition] = mapping.DisplayOrder,
                    [IndexFields.NestedFeatured] = mapping.Flag
                });
            }
            if (array.Count > 0)
                document[field] = array;
        }

        private void AddStats(JsonObject document, Nop.Core.Domain.Catalog.Product product, ProductDocumentContext context)
        {
            // The row with store ID 0 serves as the all-stores figure for popularity and the
            // Bayesian rating; without it, popularity is zero.
            var stats = context.StatsByProduct[product.Id].ToList();
            var allStoresStat = stats.FirstOrDefault(stat => stat.StoreId == 0);
            document[IndexFields.Popularity] = allStoresStat?.BestSellerScore ?? decimal.Zero;

            var storeStats = new JsonArray();
            // Every stats row becomes a nested entry, including the store-0 row. A Bayesian value
            // is written only when the row has one.
            foreach (var stat in stats)
            {
                var storeStat = new JsonObject
                {
                    [IndexFields.NestedStoreId] = stat.StoreId,
                    [IndexFields.NestedBestSeller] = stat.BestSellerScore,
                    [IndexFields.NestedUnits] = stat.UnitsSold,
                    [IndexFields.NestedRatingCount] = stat.RatingCount,
                    [IndexFields.NestedRatingAvg] = stat.RatingAvg
                };
                if (stat.RatingBayes.HasValue)
                    storeStat[IndexFields.NestedRatingBayes] = stat.RatingBayes.Value;
                storeStats.Add(storeStat);
            }
            if (storeStats.Count > 0)
                document[IndexFields.Stats] = storeStats;

            document[IndexFields.RatingCount] = product.ApprovedTotalReviews;
            // The plain average is rounded to four places, for example sum 9 over 2 reviews gives
            // 4.5. It is zero when there are no approved reviews.
            document[IndexFields.RatingAvg] = product.ApprovedTotalReviews > 0
                ? Math.Round((decimal)product.ApprovedRatingSum / product.ApprovedTotalReviews, 4)
                : decimal.Zero;

            // A Bayesian value from the all-stores stats row wins; otherwise it is computed from
            // the product, and it stays unset when that also yields null.
            var ratingBayes = allStoresStat?.RatingBayes ?? GetRatingBayes(product, context.RatingPriorMean);
            if (ratingBayes.HasValue)
                document[IndexFields.RatingBayes] = ratingBayes.Value;
        }

        /// <summary>
        /// Collects SKU, manufacturer part number and GTIN from the product, each child, and every
        /// attribute combination of each of them. Each value is compacted and kept only if at least
        /// two characters long, then deduplicated ordinally and capped at DOCUMENT_ARRAY_LIMIT.
        /// Separate GTIN variants are expanded from every non-blank GTIN.
        /// </summary>
        private static void AddCodes(JsonObject document, Nop.Core.Domain.Catalog.Product product, IList<Nop.Core.Domain.Catalog.Product> children, ProductDocumentContext context)
        {
            var codes = new List<string>();
            var gtins = new List<string>();
            foreach (var item in new[] { product }.Concat(children))
            {
                codes.Add(item.Sku);
                codes.Add(item.ManufacturerPartNumber);
                codes.Add(item.Gtin);
                gtins.Add(item.Gtin);
                foreach (var combination in context.CombinationsByProduct[item.Id])
                {
                    codes.Add(combination.Sku);
                    codes.Add(combination.ManufacturerPartNumber);
                    codes.Add(combination.Gtin);
                    gtins.Add(combination.Gtin);
                }
            }

            var compactCodes = codes
                .Select(code => CodeNormalizer.CompactIdentifier(code))
                .Where(code => code.Length >= 2)
                .Distinct(StringComparer.Ordinal)
                .Take(DOCUMENT_ARRAY_LIMIT)
                .ToList();
            var gtinForms = gtins
                .Where(gtin => !string.IsNullOrWhiteSpace(gtin))
                .SelectMany(gtin => CodeNormalizer.GtinForms(gtin))
                .Distinct(StringComparer.Ordinal)
                .Take(DOCUMENT_ARRAY_LIMIT)
                .ToList();

            // The same compact list feeds the codes, prefix and trigram fields. SetStrings then
            // also removes case-insensitive duplicates that the ordinal Distinct kept.
            SetStrings(document, IndexFields.Codes, compactCodes);
            SetStrings(document, IndexFields.Gtin, gtinForms);
            SetStrings(document, IndexFields.CodesPrefix, compactCodes);
            SetStrings(document, IndexFields.CodesTrigram, compactCodes);
        }
    }
}
