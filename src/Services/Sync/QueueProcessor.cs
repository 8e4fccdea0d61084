/*
 * Holds the settings, services and repositories that the queue processing uses, together with
 * small static helpers for that work. GetFreshTable picks the table a query starts from.
 * LengthPrefixed and IsUnchanged build and compare change fingerprints, where the stored form is a
 * hash with an optional index name after a '|' separator. CollectDescendants expands one
 * identifier into its whole subtree from a parent-to-children lookup. ToSingleLineJson flattens
 * JSON text for the line-per-document NDJSON bulk format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using LinqToDB;
using LinqToDB.Internal.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// Processes the <see cref="ElasticQueueItem"/> change queue in batches and keeps the search index in line
/// with the catalog.
/// </summary>
public partial class QueueProcessor : IQueueProcessor
{
    #region Constants

    /// <summary>
    /// In NDJSON each line must hold one complete JSON value, which is why ToSingleLineJson
    /// collapses multi-line documents.
    /// </summary>
    private const string NdjsonContentType = "application/x-ndjson";
    private const int DefaultBatchSize = 500;
    private const int MaxBatchSize = 1000;
    private const int MaxParallelism = 64;
    private const int MaxAttempts = 5;
    private const int MaxRetryExponent = 6;
    private const int MinBatchSize = 1;
    /// <summary>
    /// 5242880 bytes is 5 × 1024 × 1024, that is 5 MiB.
    /// </summary>
    private const int MaxBulkBytes = 5242880;
    private const int MaxBulkChunks = 16;
    private const int LockTimeoutSeconds = 30;
    private const string MassChangeReason = "mass change";
    private const string RebuildRunningMessage = "A rebuild is running; the queue is processed after it";
    private const int QueryChunkSize = 5000;
    private const int LookupChunkSize = 1000;
    private const int MaxQueryResults = 1000000;
    private const string VersionConflictError = "version_conflict_engine_exception";
    private const string TrueStateValue = "1";
    /// <summary>
    /// IsUnchanged splits a stored fingerprint at the first occurrence of this character into hash
    /// and index name, so a hash must not contain it.
    /// </summary>
    private const char FingerprintSeparator = '|';
    private const string NameLocaleKey = "Name";

    #endregion

    #region Fields

    /// <summary>
    /// Being static, this counter is shared by every instance in the process rather than kept per
    /// processor.
    /// </summary>
    private static long _runCounter;

    private readonly ElasticSearchSettings _elasticSearchSettings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IDocStateGuard _docStateGuard;
    private readonly IElasticStateStore _elasticStateStore;
    private readonly IEngineClient _engineClient;
    private readonly IIndexManager _indexManager;
    private readonly ILocker _locker;
    private readonly ILogger _logger;
    private readonly IProductDocumentBuilder _productDocumentBuilder;
    private readonly IQueueWriter _queueWriter;
    private readonly IRebuildService _rebuildService;
    private readonly IRepository<Category> _categoryRepository;
    private readonly IRepository<ElasticDocState> _docStateRepository;
    private readonly IRepository<ElasticQueueItem> _queueItemRepository;
    private readonly IRepository<ElasticState> _stateRepository;
    private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;
    private readonly IRepository<Manufacturer> _manufacturerRepository;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<ProductCategory> _productCategoryRepository;
    private readonly IRepository<ProductManufacturer> _productManufacturerRepository;
    private readonly IRepository<ProductProductTagMapping> _productTagMappingRepository;
    private readonly IRepository<ProductSpecificationAttribute> _productSpecificationAttributeRepository;
    private readonly IRepository<ProductTag> _productTagRepository;
    private readonly IRepository<SpecificationAttribute> _specificationAttributeRepository;
    private readonly IRepository<SpecificationAttributeOption> _specificationAttributeOptionRepository;

    #endregion

    #region Constructors

    /// <summary>
    /// Creates a new <see cref="QueueProcessor"/>.
    /// </summary>
    public QueueProcessor(ElasticSearchSettings elasticSearchSettings,
        ZENDATRALogger zendatraLogger,
        IDocStateGuard docStateGuard,
        IElasticStateStore elasticStateStore,
        IEngineClient engineClient,
        IIndexManager indexManager,
        ILocker locker,
        ILogger logger,
        IProductDocumentBuilder productDocumentBuilder,
        IQueueWriter queueWriter,
        IRebuildService rebuildService,
        IRepository<Category> categoryRepository,
        IRepository<ElasticDocState> docStateRepository,
        IRepository<ElasticQueueItem> queueItemRepository,
        IRepository<ElasticState> stateRepository,
        IRepository<LocalizedProperty> localizedPropertyRepository,
        IRepository<Manufacturer> manufacturerRepository,
        IRepository<Product> productRepository,
        IRepository<ProductCategory> productCategoryRepository,
        IRepository<ProductManufacturer> productManufacturerRepository,
        IRepository<ProductProductTagMapping> productTagMappingRepository,
        IRepository<ProductSpecificationAttribute> productSpecificationAttributeRepository,
        IRepository<ProductTag> productTagRepository,
        IRepository<SpecificationAttribute> specificationAttributeRepository,
        IRepository<SpecificationAttributeOption> specificationAttributeOptionRepository)
    {
        _elasticSearchSettings = elasticSearchSettings;
        _zendatraLogger = zendatraLogger;
        _docStateGuard = docStateGuard;
        _elasticStateStore = elasticStateStore;
        _engineClient = engineClient;
        _indexManager = indexManager;
        _locker = locker;
        _logger = logger;
        _productDocumentBuilder = productDocumentBuilder;
        _queueWriter = queueWriter;
        _rebuildService = rebuildService;
        _categoryRepository = categoryRepository;
        _docStateRepository = docStateRepository;
        _queueItemRepository = queueItemRepository;
        _stateRepository = stateRepository;
        _localizedPropertyRepository = localizedPropertyRepository;
        _manufacturerRepository = manufacturerRepository;
        _productRepository = productRepository;
        _productCategoryRepository = productCategoryRepository;
        _productManufacturerRepository = productManufacturerRepository;
        _productTagMappingRepository = productTagMappingRepository;
        _productSpecificationAttributeRepository = productSpecificationAttributeRepository;
        _productTagRepository = productTagRepository;
        _specificationAttributeRepository = specificationAttributeRepository;
        _specificationAttributeOptionRepository = specificationAttributeOptionRepository;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Returns a table of the repository's entities bound directly to its data context when one is available.
    /// </summary>
    private static IQueryable<TEntity> GetFreshTable<TEntity>(IRepository<TEntity> repository) where TEntity : BaseEntity
    {
        // The repository's Table is the default starting point for queries.
        var table = repository.Table;
        // When the query comes from LinqToDB and has a data context, a new table is taken straight
        // from that context instead of reusing the expression behind Table. Any other provider
        // falls back to Table unchanged.
        if (table is IExpressionQuery expressionQuery && expressionQuery.DataContext != null)
            return expressionQuery.DataContext.GetTable<TEntity>();

        return table;
    }

    private static string ToInvariant(int value)
    {
        // Invariant culture keeps the digits culture-neutral, so the same lengths always give the
        // same text.
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Joins the values as length-prefixed segments so that different value lists never produce the same text.
    /// </summary>
    private static string LengthPrefixed(params string[] values)
    {
        var builder = new StringBuilder();
        foreach (var value in values)
        {
            // Null is treated as empty, so null and "" both produce the segment "0:;".
            var text = value ?? string.Empty;
            // Each value becomes "length:text;". For example ("ab","c") gives "2:ab;1:c;" while
            // ("a","bc") gives "1:a;2:bc;", so moving text between values changes the result.
            builder.Append(ToInvariant(text.Length)).Append(':').Append(text).Append(';');
        }

        return builder.ToString();
    }

    private static Fingerprint GetFingerprint(IDictionary<int, Fingerprint> fingerprints, ElasticQueueItem item)
    {
        // A null dictionary and a missing item id both give null, so callers need only one check
        // for "no fingerprint".
        if (fingerprints == null || !fingerprints.TryGetValue(item.Id, out var fingerprint))
            return null;

        return fingerprint;
    }

    private static bool IsUnchanged(IDictionary<int, Fingerprint> fingerprints, ElasticQueueItem item, string indexName)
    {
        var fingerprint = GetFingerprint(fingerprints, item);
        // Without a current hash or a stored value nothing can be compared, so the item counts as
        // changed and is not skipped.
        if (fingerprint?.CurrentHash == null || string.IsNullOrEmpty(fingerprint.StoredValue))
            return false;

        var stored = fingerprint.StoredValue;
        var separatorIndex = stored.IndexOf(FingerprintSeparator);
        // A stored value without a separator is compared as a bare hash, and the index name plays
        // no part in the result.
        if (separatorIndex < 0)
            return string.Equals(stored, fingerprint.CurrentHash, StringComparison.Ordinal);

        // Text after the separator must name the same index, ignoring case, and text before it
        // must equal the current hash exactly. For example, stored "abc|products" with hash "abc"
        // and index "Products" is unchanged, but the same stored value checked against index
        // "products2" is treated as changed.
        return string.Equals(stored.Substring(separatorIndex + 1), indexName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(stored.Substring(0, separatorIndex), fingerprint.CurrentHash, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the root identifier together with all identifiers reachable from it through the child lookup.
    /// </summary>
    private static HashSet<int> CollectDescendants(int rootId, ILookup<int, int> childrenByParent)
    {
        // The root goes in first, so a root without children still yields a one-element set.
        var result = new HashSet<int> { rootId };
        var pending = new Stack<int>();
        pending.Push(rootId);
        while (pending.Count > 0)
        {
            // ILookup returns an empty sequence for a key it lacks, so leaf nodes need no separate
            // check.
            foreach (var childId in childrenByParent[pending.Pop()])
            {
                // Add returns false for an id already collected, so shared children and cycles are
                // pushed at most once and the loop ends. With 1→2, 2→3 and 3→1 starting at 1, the
                // result is {1,2,3}.
                if (result.Add(childId))
                    pending.Push(childId);
            }
        }

        return result;
    }

    /// <summary>
    /// Collapses a JSON text that spans several lines into one line, as required by the bulk format.
    /// </summary>
    private static string ToSingleLineJson(string json)
    {
        // Text without CR or LF is returned as the same instance, with no parsing.
        if (json.IndexOf('\n') < 0 && json.IndexOf('\r') < 0)
            return json;

        // JSON forbids raw line breaks inside string values, so any line break here is formatting
        // whitespace. Parsing and rewriting with ToJsonString drops it without changing the data,
        // and invalid JSON makes Parse throw.
        var node = JsonNode.Parse(json);
        // The literal "null" parses to a null node, in which case the original text is returned as
        // is.
        if (node != null)
            return node.ToJsonString();

        return json;
    }

    #endregion
}
