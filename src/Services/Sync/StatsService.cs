/*
 * Maintains a per-product, per-store table of best-seller and rating statistics and pushes them
 * into the search index as enrichment-only updates. RefreshAsync runs RunCoreAsync under a named
 * lock: recent order lines are decayed by age into scores, grouped variants credit their parents,
 * rating totals are loaded, ComputeAggregates builds the rows, ApplyStatsDeltaAsync writes only
 * the differences, readiness and the rating mean go to the state store, and PushToIndexAsync sends
 * the changed products. Product IDs that cannot be pushed yet are kept in the state store and
 * merged into the next push. The query-path readers fall back from an instance field to a
 * five-minute cache to the state store, and return defaults instead of throwing.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Indexing;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// Implementation of the product stats service.
/// </summary>
public class StatsService : IStatsService
{
    #region Fields

    /// <summary>
    /// Chunk size for product ID lookups and for the inserts and deletes of stats rows, which keeps
    /// each query's ID list bounded.
    /// </summary>
    private const int BatchSize = 1000;
    /// <summary>
    /// Updates go in smaller chunks than inserts and deletes.
    /// </summary>
    private const int UpdateBatchSize = 500;
    /// <summary>
    /// Upper bound on how many pending product IDs are persisted; SavePendingPushIdsAsync keeps the
    /// lowest IDs up to this count.
    /// </summary>
    private const int MaxPendingPushIds = 50000;
    /// <summary>
    /// State-store key holding the comma-separated product IDs whose index push is still
    /// outstanding.
    /// </summary>
    private const string PushPendingKey = "stats.push.pending";
    /// <summary>
    /// Lifetime in minutes of the readiness and rating-mean entries in the static cache.
    /// </summary>
    private const int StateCacheMinutes = 5;
    /// <summary>
    /// How long the refresh lock may be held, so one run can take up to 30 minutes before another
    /// may start.
    /// </summary>
    private static readonly TimeSpan RefreshLockTimeout = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Minimum gap between two error log entries of the same kind.
    /// </summary>
    private static readonly TimeSpan ErrorLogThrottle = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Static, so the last-logged time per error kind is shared by every instance in the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> ErrorLogTimestamps = new();

    private readonly CatalogSettings _catalogSettings;
    private readonly ElasticSearchSettings _elasticSearchSettings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IDocStateGuard _docStateGuard;
    private readonly IElasticStateStore _stateStore;
    private readonly IEngineClient _engineClient;
    private readonly IIndexManager _indexManager;
    private readonly IQueueWriter _queueWriter;
    private readonly Lazy<IRebuildService> _rebuildService;
    private readonly ILocker _locker;
    private readonly ILogger _logger;
    private readonly IRepository<ElasticProductStats> _statsRepository;
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<OrderItem> _orderItemRepository;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<ProductReview> _productReviewRepository;
    private readonly IRepository<Nop.Core.Domain.Stores.Store> _storeRepository;
    private readonly IStaticCacheManager _staticCacheManager;

    /// <summary>
    /// Per-instance copies of the readiness flag and rating mean; once set they are returned
    /// without touching the cache or state store again, and RunCoreAsync overwrites them with fresh
    /// values.
    /// </summary>
    private bool? _statsReadyCache;
    private decimal? _ratingMeanCache;

    private static CacheKey StatsReadyCacheKey => new("ZENDATRA.Elastic.Stats.Ready");
    private static CacheKey RatingMeanCacheKey => new("ZENDATRA.Elastic.Stats.RatingMean");

    #endregion

    #region Ctor

    /// <summary>
    /// The rebuild service arrives as Lazy, so it is only resolved when IsRebuildActiveAsync gets
    /// past the lock check.
    /// </summary>
    public StatsService(CatalogSettings catalogSettings,
        ElasticSearchSettings settings,
        ZENDATRALogger zendatraLogger,
        IDocStateGuard docStateGuard,
        IElasticStateStore stateStore,
        IEngineClient engineClient,
        IIndexManager indexManager,
        ILocker locker,
        ILogger logger,
        IQueueWriter queueWriter,
        Lazy<IRebuildService> rebuildService,
        IRepository<ElasticProductStats> statsRepository,
        IRepository<Order> orderRepository,
        IRepository<OrderItem> orderItemRepository,
        IRepository<Product> productRepository,
        IRepository<ProductReview> productReviewRepository,
        IRepository<Nop.Core.Domain.Stores.Store> storeRepository,
        IStaticCacheManager staticCacheManager)
    {
        _catalogSettings = catalogSettings;
        _elasticSearchSettings = settings;
        _zendatraLogger = zendatraLogger;
        _docStateGuard = docStateGuard;
        _stateStore = stateStore;
        _engineClient = engineClient;
        _indexManager = indexManager;
        _locker = locker;
        _logger = logger;
        _queueWriter = queueWriter;
        _rebuildService = rebuildService;
        _statsRepository = statsRepository;
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _productRepository = productRepository;
        _productReviewRepository = productReviewRepository;
        _storeRepository = storeRepository;
        _staticCacheManager = staticCacheManager;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Writes to the plugin log only when debug output is switched on in the settings; otherwise
    /// the message is dropped.
    /// </summary>
    private async Task DebugLogAsync(string message)
    {
        if (!_elasticSearchSettings.showDebugInfo)
            return;

        await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Maps a key to the default cache and gives it the five-minute lifetime from
    /// StateCacheMinutes.
    /// </summary>
    private CacheKey Prepare(CacheKey cacheKey)
    {
        var key = _staticCacheManager.PrepareKeyForDefaultCache(cacheKey);
        key.CacheTime = StateCacheMinutes;
        return key;
    }

    /// <summary>
    /// Evicts both cached state values so the next reader reloads what RunCoreAsync just stored;
    /// failures are only debug-logged, since the values expire on their own anyway.
    /// </summary>
    private async Task ClearCacheAsync()
    {
        try
        {
            await _staticCacheManager.RemoveAsync(StatsReadyCacheKey);
            await _staticCacheManager.RemoveAsync(RatingMeanCacheKey);
        }
        catch (Exception ex)
        {
            await DebugLogAsync(_zendatraLogger.Text("Index.StatsService.Core.CacheClearError") + ex.Message);
        }
    }

    /// <summary>
    /// Logs at most one error per kind per minute. Example: a "StatsLoad" failure at 10:00:00 is
    /// logged, one at 10:00:40 is skipped, one at 10:01:05 is logged. The timestamp is recorded
    /// before logging, so a failed log still suppresses repeats.
    /// </summary>
    private async Task LogErrorThrottledAsync(string kind, string message, Exception exception)
    {
        try
        {
            var now = DateTime.UtcNow;

            if (ErrorLogTimestamps.TryGetValue(kind, out var lastLogged) && now - lastLogged < ErrorLogThrottle)
                return;

            ErrorLogTimestamps[kind] = now;

            await _logger.ErrorAsync(message + _zendatraLogger.Text("Index.StatsService.Core.LogSuffix") + exception.Message, exception);
        }
        catch
        {
            // Logging is best-effort; never disrupt the search request path.
        }
    }

    /// <summary>
    /// Exponential decay by age. With a half-life of 7 days, a sale 14 days old weighs 0.5^2 = 0.25
    /// and one from today weighs 1.0; a half-life of zero or less turns decay off and every sale
    /// weighs 1.0.
    /// </summary>
    private double DecayWeight(double ageDays)
    {
        var halfLife = _elasticSearchSettings.BestSellersHalfLifeDays;

        return halfLife <= 0
            ? 1.0
            : Math.Pow(0.5, ageDays / halfLife);
    }

    /// <summary>
    /// Adds score and units to the entry for the key, starting from (0, 0) when the key is new, so
    /// repeated calls for the same product and store sum up.
    /// </summary>
    private static void Accumulate(IDictionary<(int ProductId, int StoreId), (double Score, int Units)> aggregate, (int ProductId, int StoreId) key, double score, int units)
    {
        if (!aggregate.TryGetValue(key, out var current))
        {
            current = (0, 0);
            aggregate[key] = current;
        }

        aggregate[key] = (current.Score + score, current.Units + units);
    }

    /// <summary>
    /// The named rebuild lock is checked first; only if it is free is the rebuild service asked,
    /// and any error there counts as not running.
    /// </summary>
    private async Task<bool> IsRebuildActiveAsync()
    {
        if (await _locker.IsTaskRunningAsync(ElasticDefaults.RebuildLockKey))
            return true;

        try
        {
            return await _rebuildService.Value.IsRunningAsync();
        }
        catch (Exception ex)
        {
            await DebugLogAsync(_zendatraLogger.Text("Index.StatsService.Core.IsTaskActiveError") + ex.Message);
            return false; // Fail open so the push is not deferred when the rebuild check fails
        }
    }

    /// <summary>
    /// Parses the comma-separated pending product IDs.
    /// </summary>
    private static HashSet<int> ParsePendingIds(string pending)
    {
        var ids = new HashSet<int>();

        if (string.IsNullOrWhiteSpace(pending))
            return ids;

        // Blank and non-numeric tokens are skipped, as are zero and negative IDs, and duplicates
        // collapse in the set. Example: " 3, x,0,7,3" yields {3, 7}.
        foreach (var token in pending.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id > 0)
                ids.Add(id);
        }

        return ids;
    }

    /// <summary>
    /// Stores the product IDs whose push is still pending, or clears the list when there are none.
    /// </summary>
    private async Task SavePendingPushIdsAsync(ICollection<int> productIds)
    {
        // Null or empty removes the key entirely rather than storing an empty list.
        if (productIds == null || productIds.Count == 0)
        {
            await _stateStore.RemoveAsync(PushPendingKey);
            return;
        }

        // IDs are stored sorted ascending and cut at MaxPendingPushIds, so the highest IDs are
        // dropped past the cap. Example: {9, 3, 5} is stored as "3,5,9".
        var ids = string.Join(',', productIds.OrderBy(id => id).Take(MaxPendingPushIds).Select(id => id.ToString(CultureInfo.InvariantCulture)));

        await _stateStore.SetAsync(PushPendingKey, ids);
    }

    /// <summary>
    /// Resolves per-product, per-store, per-day sold quantities from non-cancelled orders with a
    /// counted payment status created within the window.
    /// </summary>
    private async Task<IList<BestSellerRow>> LoadBestSellerRowsAsync(DateTime fromUtc)
    {
        // Authorized, paid and partially refunded orders always count as sales; pending payments
        // count only when the setting allows it.
        var paymentStatusIds = new List<int>
        {
            (int)PaymentStatus.Authorized,
            (int)PaymentStatus.Paid,
            (int)PaymentStatus.PartiallyRefunded
        };

        if (_elasticSearchSettings.BestSellersCountPending)
            paymentStatusIds.Add((int)PaymentStatus.Pending);

        var cancelledStatusId = (int)OrderStatus.Cancelled;

        // Filtering, grouping and summing run in the database, so one row comes back per product,
        // store and UTC calendar day. Deleted and cancelled orders and orders older than fromUtc
        // are excluded.
        var rows = await _orderItemRepository.Table
            .Join(_orderRepository.Table, orderItem => orderItem.OrderId, order => order.Id, (orderItem, order) => new { orderItem, order })
            .Where(item => !item.order.Deleted
                && item.order.CreatedOnUtc >= fromUtc
                && item.order.OrderStatusId != cancelledStatusId
                && paymentStatusIds.Contains(item.order.PaymentStatusId))
            .Select(item => new { item.orderItem.ProductId, item.order.StoreId, Day = item.order.CreatedOnUtc.Date, item.orderItem.Quantity })
            .GroupBy(row => new { row.ProductId, row.StoreId, row.Day })
            .Select(group => new { group.Key.ProductId, group.Key.StoreId, group.Key.Day, Quantity = group.Sum(row => row.Quantity) })
            .ToListAsync();

        // Re-projects into the nested row type once the query has run.
        return rows
            .Select(row => new BestSellerRow { ProductId = row.ProductId, StoreId = row.StoreId, Day = row.Day, Quantity = row.Quantity })
            .ToList();
    }

    /// <summary>
    /// Loads the parent, deleted, published and visibility flags for the given products.
    /// </summary>
    private async Task<Dictionary<int, ProductPushFlags>> LoadProductPushFlagsAsync(IEnumerable<int> productIds)
    {
        var flags = new Dictionary<int, ProductPushFlags>();

        // Duplicate IDs are removed and the lookup runs in chunks of BatchSize. IDs with no
        // product row are simply absent from the result, which callers treat as "skip".
        foreach (var batch in productIds.Distinct().Chunk(BatchSize))
        {
            var ids = batch.ToList();

            var products = await _productRepository.Table
                .Where(product => ids.Contains(product.Id))
                .Select(product => new { product.Id, product.ParentGroupedProductId, product.Deleted, product.Published, product.VisibleIndividually })
                .ToListAsync();

            foreach (var product in products)
            {
                flags[product.Id] = new ProductPushFlags
                {
                    ParentGroupedProductId = product.ParentGroupedProductId,
                    Deleted = product.Deleted,
                    Published = product.Published,
                    VisibleIndividually = product.VisibleIndividually
                };
            }
        }

        return flags;
    }

    /// <summary>
    /// Reads the approved review totals of every live product that has at least one approved review.
    /// </summary>
    private async Task<Dictionary<int, (int Count, int Sum)>> LoadRatingTotalsAsync()
    {
        // Reads the approved review count and rating sum stored on each product instead of
        // counting reviews, and skips deleted products and products without approved reviews.
        var products = await _productRepository.Table
            .Where(product => !product.Deleted && product.ApprovedTotalReviews > 0)
            .Select(product => new { product.Id, product.ApprovedRatingSum, product.ApprovedTotalReviews })
            .ToListAsync();

        var totals = new Dictionary<int, (int Count, int Sum)>();

        foreach (var product in products)
            totals[product.Id] = (product.ApprovedTotalReviews, product.ApprovedRatingSum);

        return totals;
    }

    /// <summary>
    /// Aggregates approved reviews of live products per product and store, limited to the given stores.
    /// </summary>
    private async Task<Dictionary<(int ProductId, int StoreId), (int Count, int Sum)>> LoadStoreRatingTotalsAsync(ISet<int> storeIds)
    {
        // Grouping covers every store in the database; the restriction to live stores is done in
        // memory below, so reviews of deleted stores are dropped there.
        var groups = await _productReviewRepository.Table
            .Join(_productRepository.Table, review => review.ProductId, product => product.Id, (review, product) => new { review, product })
            .Where(item => item.review.IsApproved && !item.product.Deleted)
            .GroupBy(item => new { item.review.ProductId, item.review.StoreId }, item => item.review)
            .Select(group => new { group.Key.ProductId, group.Key.StoreId, Count = group.Count(), Sum = group.Sum(review => review.Rating) })
            .ToListAsync();

        var totals = new Dictionary<(int ProductId, int StoreId), (int Count, int Sum)>();

        foreach (var group in groups)
        {
            if (storeIds.Contains(group.StoreId))
                totals[(group.ProductId, group.StoreId)] = (group.Count, group.Sum);
        }

        return totals;
    }

    /// <summary>
    /// Builds the stats rows from the best-seller aggregates and the rating totals. Returns one row per
    /// product and store (store 0 = all stores), with the rating average and the Bayesian rating.
    /// </summary>
    private Dictionary<(int ProductId, int StoreId), ElasticProductStats> ComputeAggregates(IDictionary<(int ProductId, int StoreId), (double Score, int Units)> bestSellers, IDictionary<int, ProductPushFlags> flags, IDictionary<int, (int Count, int Sum)> totals, IDictionary<(int ProductId, int StoreId), (int Count, int Sum)> storeTotals, IList<int> storeIds, bool perStore, bool perStoreRatings, decimal mean)
    {
        // At least one review is always required before a Bayesian rating is given, and a negative
        // prior weight is treated as zero.
        var minimum = Math.Max(1, _elasticSearchSettings.RatingMinReviews);
        var prior = Math.Max(0m, _elasticSearchSettings.RatingPrior);
        // A mean of zero means no ratings exist yet; 4.0 is used instead, as in
        // GetRatingMeanAsync.
        var ratingMean = mean > 0m ? mean : 4.0m;

        var rows = new Dictionary<(int ProductId, int StoreId), ElasticProductStats>();

        foreach (var ((productId, storeId), value) in bestSellers)
        {
            // Sales of products that no longer exist or are deleted produce no row, so
            // ApplyStatsDeltaAsync later removes any stored row for them.
            if (!flags.TryGetValue(productId, out var flag) || flag.Deleted)
                continue;

            var row = GetOrCreate(productId, storeId);

            row.BestSellerScore = Math.Round((decimal)value.Score, 4);
            row.UnitsSold = value.Units;
        }

        // Touch every rated product (store 0) and every existing store lane too, so rating
        // changes propagate even when a product has no recent sales in the window.
        foreach (var productId in totals.Keys)
        {
            GetOrCreate(productId, 0);

            // Without per-store ratings every store lane of a rated product gets its own row
            // carrying the global totals, so store-filtered queries still see the rating. With
            // per-store ratings only the store pairs that have reviews are added, from storeTotals
            // below.
            if (perStore && !perStoreRatings)
            {
                foreach (var storeId in storeIds)
                    GetOrCreate(productId, storeId);
            }
        }

        foreach (var key in storeTotals.Keys)
            GetOrCreate(key.ProductId, key.StoreId);

        foreach (var row in rows.Values)
        {
            // Store 0, and every lane when per-store ratings are off, uses the product-wide
            // totals; other lanes use their own store totals, or zero when the store has no
            // reviews.
            var totalsForRow = row.StoreId == 0 || !perStoreRatings
                ? (totals.TryGetValue(row.ProductId, out var globalTotal) ? globalTotal : (Count: 0, Sum: 0))
                : (storeTotals.TryGetValue((row.ProductId, row.StoreId), out var storeTotal) ? storeTotal : (Count: 0, Sum: 0));

            var count = totalsForRow.Count;
            var sum = totalsForRow.Sum;

            row.RatingCount = count;
            row.RatingSum = sum;
            row.RatingAvg = count > 0 ? Math.Round((decimal)sum / count, 4) : 0m;

            // Shrinks small samples toward the catalog mean. Example: prior 5, mean 4.0, two
            // reviews summing to 9 give (5*4.0 + 9) / (5 + 2) = 29 / 7 = 4.1429. Below the minimum
            // review count the value is null, not zero.
            row.RatingBayes = count >= minimum
                ? Math.Round((prior * ratingMean + sum) / (prior + count), 4)
                : null;
        }

        return rows;

        // Local helper over the rows dictionary, so best-seller, rating-only and store-lane
        // entries for the same key end up in one row.
        ElasticProductStats GetOrCreate(int productId, int storeId)
        {
            var key = (productId, storeId);

            if (rows.TryGetValue(key, out var existing))
                return existing;

            existing = new ElasticProductStats { ProductId = productId, StoreId = storeId };
            rows[key] = existing;

            return existing;
        }
    }

    /// <summary>
    /// Structural equality for change detection — the score columns only, never the timestamp, so an
    /// unchanged row is never rewritten.
    /// </summary>
    private static bool AreEqual(ElasticProductStats a, ElasticProductStats b)
    {
        if (Math.Abs(a.BestSellerScore - b.BestSellerScore) > 0.0001m || a.UnitsSold != b.UnitsSold
            || a.RatingCount != b.RatingCount || a.RatingSum != b.RatingSum
            || Math.Abs(a.RatingAvg - b.RatingAvg) > 0.0001m)
        {
            return false;
        }

        if (a.RatingBayes.HasValue != b.RatingBayes.HasValue)
            return false;

        return !a.RatingBayes.HasValue || Math.Abs(a.RatingBayes.Value - b.RatingBayes.Value) <= 0.0001m;
    }

    /// <summary>
    /// Applies only the changed rows (insert new, update drifted, delete stale and duplicate rows);
    /// the stored UpdatedOnUtc marks when a row last actually changed.
    /// </summary>
    private async Task<HashSet<int>> ApplyStatsDeltaAsync(IDictionary<(int ProductId, int StoreId), ElasticProductStats> rows, DateTime nowUtc)
    {
        // Loads the whole stats table, since stale rows can only be found by comparing every
        // stored key with the new set.
        var existing = await _statsRepository.Table.ToListAsync();

        var toInsert = new List<ElasticProductStats>();
        var toUpdate = new List<ElasticProductStats>();
        var toDelete = new List<ElasticProductStats>();
        var changed = new HashSet<int>();

        var existingByKey = new Dictionary<(int ProductId, int StoreId), ElasticProductStats>();

        foreach (var row in existing)
        {
            // Keep the first occurrence and flag duplicates for removal.
            if (existingByKey.ContainsKey((row.ProductId, row.StoreId)))
            {
                toDelete.Add(row);
                continue;
            }

            existingByKey[(row.ProductId, row.StoreId)] = row;
        }

        foreach (var (key, incoming) in rows)
        {
            // New keys take nowUtc as their change time and mark the product for pushing.
            if (!existingByKey.TryGetValue(key, out var current))
            {
                incoming.UpdatedOnUtc = nowUtc;
                toInsert.Add(incoming);
                changed.Add(key.ProductId);
                continue;
            }

            // Changed values are copied onto the tracked stored row, so its identity is kept and
            // only that row is updated.
            if (!AreEqual(current, incoming))
            {
                current.BestSellerScore = incoming.BestSellerScore;
                current.UnitsSold = incoming.UnitsSold;
                current.RatingCount = incoming.RatingCount;
                current.RatingSum = incoming.RatingSum;
                current.RatingAvg = incoming.RatingAvg;
                current.RatingBayes = incoming.RatingBayes;
                current.UpdatedOnUtc = nowUtc;
                toUpdate.Add(current);
                changed.Add(key.ProductId);
            }
        }

        foreach (var (key, current) in existingByKey)
        {
            // Stored keys missing from the new set are deleted and their product is marked, so the
            // index loses the stale lane on the next push.
            if (!rows.ContainsKey(key))
            {
                toDelete.Add(current);
                changed.Add(key.ProductId);
            }
        }

        // Deletes run before updates and inserts.
        foreach (var chunk in toDelete.Chunk(BatchSize))
        {
            await _statsRepository.DeleteAsync(chunk, false);
        }

        foreach (var chunk in toUpdate.Chunk(UpdateBatchSize))
        {
            await _statsRepository.UpdateAsync(chunk, false);
        }

        foreach (var chunk in toInsert.Chunk(BatchSize))
        {
            await _statsRepository.InsertAsync(chunk, false);
        }

        await DebugLogAsync(string.Format(_zendatraLogger.Text("Index.StatsService.Core.Applied"), rows.Count, toInsert.Count, toUpdate.Count, toDelete.Count));

        // The result holds product IDs, not keys; one changed lane makes the whole product's
        // document be rebuilt in the push.
        return changed;
    }

    /// <summary>
    /// Serializes a product's lanes as a JSON object, sorted by store ID. Null or empty input
    /// yields an empty lane array, zero popularity and a null top-level Bayesian rating, which
    /// clears old values on the document. A missing store-0 lane has the same effect on the
    /// top-level fields.
    /// </summary>
    private static string RatingsJson(IList<ElasticProductStats> stats)
    {
        var lanes = new JsonArray();
        ElasticProductStats lane0 = null;

        if (stats != null)
        {
            foreach (var item in stats.OrderBy(item => item.StoreId))
            {
                if (item.StoreId == 0)
                    lane0 = item;

                var lane = new JsonObject { [IndexFields.NestedStoreId] = item.StoreId, [IndexFields.NestedBestSeller] = item.BestSellerScore, [IndexFields.NestedUnits] = item.UnitsSold, [IndexFields.NestedRatingCount] = item.RatingCount, [IndexFields.NestedRatingAvg] = item.RatingAvg };

                if (item.RatingBayes.HasValue)
                    lane[IndexFields.NestedRatingBayes] = item.RatingBayes.Value;

                lanes.Add(lane);
            }
        }

        // The store-0 lane also supplies the document's top-level values beside the nested lanes, as the document builder writes them.
        var summary = new JsonObject { [IndexFields.Popularity] = lane0?.BestSellerScore ?? 0m, [IndexFields.Stats] = lanes, [IndexFields.RatingBayes] = lane0?.RatingBayes };

        return summary.ToJsonString();
    }

    /// <summary>
    /// Pushes the recomputed stats of the changed and pending products (all products with stats while a
    /// full push is requested) into the index. While a rebuild runs or the index is not serving, the
    /// product IDs are kept as pending instead. Failed updates are kept as pending for the next refresh.
    /// </summary>
    private async Task PushToIndexAsync(IDictionary<(int ProductId, int StoreId), ElasticProductStats> rows, ISet<int> changedProductIds, CancellationToken cancellationToken)
    {
        // With no engine configured there is nothing to push to, so any pending list is dropped
        // rather than kept.
        if (!_engineClient.IsConfigured)
        {
            await _stateStore.RemoveAsync(PushPendingKey);
            return;
        }

        // Pending IDs from earlier runs are merged with this run's changes, so an ID stays queued
        // until a push reaches it.
        var pendingIds = ParsePendingIds(await _stateStore.GetAsync(PushPendingKey));
        pendingIds.UnionWith(changedProductIds);

        // Any non-empty value of the full-push flag requests it; every product with a stats row is
        // then added to this push.
        var fullPush = !string.IsNullOrEmpty(await _stateStore.GetAsync(ElasticDefaults.StateStatsPushAll));
        var ids = new HashSet<int>(pendingIds);

        if (fullPush)
            ids.UnionWith(rows.Keys.Select(key => key.ProductId));

        if (ids.Count == 0)
        {
            // Nothing to push, but a full-push flag must not linger forever.
            if (fullPush)
                await _stateStore.RemoveAsync(ElasticDefaults.StateStatsPushAll);

            return;
        }

        // Only pendingIds is saved when deferring, not the full set, since the full-push flag
        // stays in the state store and brings the rest back next time.
        var deferred = await IsRebuildActiveAsync() || !await _indexManager.IsServingAsync();

        if (deferred)
        {
            await SavePendingPushIdsAsync(pendingIds);

            await DebugLogAsync(string.Format(_zendatraLogger.Text("Index.StatsService.Core.PushDeferred"), pendingIds.Count)
                + (fullPush ? _zendatraLogger.Text("Index.StatsService.Core.PushDeferredFull") : _zendatraLogger.Text("Index.StatsService.Core.PushDeferredDelta")));

            return;
        }

        var flags = await LoadProductPushFlagsAsync(ids);

        var aliasName = _indexManager.GetAliasName();
        var byProduct = rows.Values
            .GroupBy(row => row.ProductId)
            .ToDictionary(productRowGroup => productRowGroup.Key, productRowGroup => productRowGroup.ToList());

        var products = new List<BulkItem>();

        foreach (var id in ids.OrderBy(id => id))
        {
            // Products that are missing, deleted, unpublished or hidden individually are dropped
            // from the push and are not kept pending.
            if (!flags.TryGetValue(id, out var flag) || flag.Deleted || !flag.Published || !flag.VisibleIndividually)
                continue;

            // A product with no rows left sends the empty payload from RatingsJson, which resets
            // its stats on the document.
            byProduct.TryGetValue(id, out var productRows);

            products.Add(BulkItem.Create(id, RatingsJson(productRows)));
        }

        var result = await _engineClient.BulkAsync(aliasName, enrichmentOnly: true, products, cancellationToken);

        // Only 404 failures with the document-missing type count as missing; these go to the
        // rebuild queue instead of being retried here.
        var missingIds = new HashSet<int>(result.Failed
            .Where(failure => failure.Status == 404 && string.Equals(failure.Reason, BatchOperation.DocumentMissingExceptionType, StringComparison.Ordinal))
            .Select(failure => failure.Id));

        if (missingIds.Count > 0)
        {
            // Drop the doc-state checksums of products missing from the index so the next rebuild re-pushes them.
            try
            {
                await _docStateGuard.ForgetAsync(missingIds);
            }
            catch (Exception ex)
            {
                await DebugLogAsync(_zendatraLogger.Text("Index.StatsService.Core.PushForgetError") + ex.Message);
            }

            // Queue the missing products for the rebuild.
            await _queueWriter.EnqueueProductsAsync(missingIds.ToList());
        }

        // Every other failure is retried on the next refresh through the pending list.
        var retryIds = new HashSet<int>(result.Failed
            .Where(failure => !missingIds.Contains(failure.Id))
            .Select(failure => failure.Id));
        var failedCount = retryIds.Count;

        // On an aborted full push only the changed and pending IDs are kept; the full-push flag is
        // left set, so the next run still covers everything.
        if (fullPush && result.Aborted)
            retryIds.IntersectWith(pendingIds);

        await SavePendingPushIdsAsync(retryIds);

        // The full-push flag is cleared only when the bulk call ran to the end.
        if (fullPush && !result.Aborted)
            await _stateStore.RemoveAsync(ElasticDefaults.StateStatsPushAll);

        await DebugLogAsync(string.Format(_zendatraLogger.Text("Index.StatsService.Core.PushSummary"), result.Updated.Count,
            fullPush ? _zendatraLogger.Text("Index.StatsService.Core.PushSummaryFull") : string.Empty,
            missingIds.Count, failedCount, retryIds.Count));

        if (failedCount > 0)
            await _logger.WarningAsync(string.Format(_zendatraLogger.Text("Index.StatsService.Core.PushFailed"), failedCount, result.FirstError));
    }

    /// <summary>
    /// Recomputes the decayed best-seller scores and the rating aggregates, applies the changed rows,
    /// stores the readiness flag and rating mean, and pushes the changes into the index.
    /// </summary>
    private async Task RunCoreAsync(CancellationToken cancellationToken)
    {
        // One timestamp is used for the window, the change times of rows and the last-run marker,
        // so all of them agree.
        var nowUtc = DateTime.UtcNow;
        var today = nowUtc.Date;
        var windowDays = Math.Max(1, _elasticSearchSettings.BestSellersWindowDays);
        // The window includes today. Example: with 30 window days and today D, fromUtc is D minus
        // 29 days at midnight UTC, covering 30 calendar days.
        var fromUtc = DateTime.SpecifyKind(today.AddDays(1 - windowDays), DateTimeKind.Utc);

        var storeIds = await _storeRepository.Table
            .Where(store => !store.Deleted)
            .Select(store => store.Id)
            .ToListAsync();
        var storeIdSet = new HashSet<int>(storeIds);

        // Per-store lanes exist only when the setting is on and more than one live store exists;
        // with one store the store-0 lane is enough.
        var perStore = _elasticSearchSettings.PerStoreStats && storeIds.Count > 1;
        // Per-store ratings additionally require the catalog to show reviews per store.
        var perStoreRatings = perStore && _catalogSettings.ShowProductReviewsPerStore;

        var sales = await LoadBestSellerRowsAsync(fromUtc);
        cancellationToken.ThrowIfCancellationRequested();

        var bestSellers = new Dictionary<(int ProductId, int StoreId), (double Score, int Units)>();
        var soldProductIds = new HashSet<int>();
        var totalUnits = 0L;

        foreach (var sale in sales)
        {
            // Zero or negative quantities neither score nor count toward readiness.
            if (sale.Quantity <= 0)
                continue;

            var ageDays = Math.Max(0d, (today - sale.Day.Date).TotalDays);
            var score = sale.Quantity * DecayWeight(ageDays);

            // Every sale feeds the store-0 lane; the store lane is added only in per-store mode
            // and only for a live store.
            Accumulate(bestSellers, (sale.ProductId, 0), score, sale.Quantity);

            if (perStore && storeIdSet.Contains(sale.StoreId))
                Accumulate(bestSellers, (sale.ProductId, sale.StoreId), score, sale.Quantity);

            totalUnits += sale.Quantity;
            soldProductIds.Add(sale.ProductId);
        }

        var flags = await LoadProductPushFlagsAsync(soldProductIds);

        // Credit the sales of grouped variants to their parent product as well.
        var credits = new List<(int ParentId, int StoreId, double Score, int Units)>();

        foreach (var (key, value) in bestSellers)
        {
            if (flags.TryGetValue(key.ProductId, out var flag) && flag.ParentGroupedProductId > 0 && flag.ParentGroupedProductId != key.ProductId)
                credits.Add((flag.ParentGroupedProductId, key.StoreId, value.Score, value.Units));
        }

        foreach (var credit in credits)
            Accumulate(bestSellers, (credit.ParentId, credit.StoreId), credit.Score, credit.Units);

        // Flags are loaded for parents not already known; without them ComputeAggregates would
        // drop the credited parent rows.
        var parentIds = credits
            .Select(credit => credit.ParentId)
            .Where(id => !flags.ContainsKey(id))
            .Distinct()
            .ToList();

        foreach (var (id, flag) in await LoadProductPushFlagsAsync(parentIds))
            flags[id] = flag;

        cancellationToken.ThrowIfCancellationRequested();

        // The catalog mean is weighted by review count, summed as long to avoid overflow. Example:
        // totals (2, 9) and (3, 12) give 21 / 5 = 4.2.
        var totals = await LoadRatingTotalsAsync();
        var ratingCount = totals.Values.Sum(rating => (long)rating.Count);
        var ratingSum = totals.Values.Sum(rating => (long)rating.Sum);
        var mean = ratingCount > 0 ? Math.Round((decimal)ratingSum / ratingCount, 4) : 0m;

        var storeTotals = perStoreRatings
            ? await LoadStoreRatingTotalsAsync(storeIdSet)
            : new Dictionary<(int ProductId, int StoreId), (int Count, int Sum)>();

        cancellationToken.ThrowIfCancellationRequested();

        var rows = ComputeAggregates(bestSellers, flags, totals, storeTotals, storeIds, perStore, perStoreRatings, mean);
        var changedProductIds = await ApplyStatsDeltaAsync(rows, nowUtc);

        // Readiness needs both thresholds over the whole window. Parent credits do not count
        // toward either value, since both are tallied before crediting.
        var ready = totalUnits >= _elasticSearchSettings.StatsReadyMinUnits && soldProductIds.Count >= _elasticSearchSettings.StatsReadyMinProducts;

        await _stateStore.SetAsync(ElasticDefaults.StateStatsReady, ready ? "1" : "0");
        _statsReadyCache = ready;

        await _stateStore.SetAsync(ElasticDefaults.StateRatingMean, mean.ToString(CultureInfo.InvariantCulture));
        // The instance copy uses the same 4.0 fallback as GetRatingMeanAsync, while the state
        // store keeps the raw value, which may be zero.
        _ratingMeanCache = mean > 0m ? mean : 4.0m;

        // State is written before the cache is cleared, so other readers reload the new values and
        // not the old ones.
        await ClearCacheAsync();

        await PushToIndexAsync(rows, changedProductIds, cancellationToken);

        // The last-run time is set only after the push; an exception earlier leaves it unchanged.
        await _stateStore.SetDateAsync(ElasticDefaults.StateLastStatsRunUtc, nowUtc);

        await DebugLogAsync(string.Format(_zendatraLogger.Text("Index.StatsService.Core.Summary"),
            (DateTime.UtcNow - nowUtc).TotalSeconds.ToString(CultureInfo.InvariantCulture),
            totalUnits, soldProductIds.Count, totals.Count,
            mean.ToString(CultureInfo.InvariantCulture),
            perStore, ready, changedProductIds.Count));
    }

    #endregion

    #region Methods

    /// <summary>
    /// Recomputes the best-seller and rating aggregates and applies the changes to the stats table.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Returns false without running when another refresh holds the lock, so concurrent
            // triggers are skipped, not queued.
            var acquired = await _locker.PerformActionWithLockAsync(
                ElasticDefaults.StatsLockKey,
                RefreshLockTimeout,
                () => RunCoreAsync(cancellationToken));

            if (!acquired)
                await DebugLogAsync(_zendatraLogger.Text("Index.StatsService.Core.SkippedLocked"));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Background host shutdown — not a failure.
            await DebugLogAsync(_zendatraLogger.Text("Index.StatsService.Core.Cancelled"));
        }
        catch (Exception ex)
        {
            // A best-effort background sweep must never tear down its host: log and retry next cycle.
            await _logger.ErrorAsync(_zendatraLogger.Text("Index.StatsService.Core.Error") + ex.Message, ex);
        }
    }

    /// <summary>
    /// True once the last refresh saw enough sold units and sold products to meet the readiness thresholds.
    /// </summary>
    public async Task<bool> IsStatsReadyAsync()
    {
        // Once set, the instance copy wins, even a false that came from a read error.
        if (_statsReadyCache is not null)
            return _statsReadyCache.Value;

        try
        {
            // The cache factory runs only on a miss; the value is true only when "1" was stored.
            var value = await _staticCacheManager.GetAsync(Prepare(StatsReadyCacheKey), async () =>
            {
                var state = await _stateStore.GetAsync(ElasticDefaults.StateStatsReady);

                return string.Equals(state, "1", StringComparison.OrdinalIgnoreCase);
            });

            _statsReadyCache = value;
        }
        catch (Exception ex)
        {
            await LogErrorThrottledAsync("StatsReadyState", _zendatraLogger.Text("Index.StatsService.Core.ReadyReadError"), ex);
            // A read failure counts as not ready, and the false is kept on this instance.
            _statsReadyCache = false;
        }

        return _statsReadyCache.Value;
    }

    /// <summary>
    /// Returns the catalog-wide mean rating backing the Bayesian prior,
    /// falling back to its default while no refresh has run yet.
    /// </summary>
    public async Task<decimal> GetRatingMeanAsync()
    {
        if (_ratingMeanCache is not null)
            return _ratingMeanCache.Value;

        try
        {
            var mean = await _staticCacheManager.GetAsync(Prepare(RatingMeanCacheKey), async () =>
            {
                var state = await _stateStore.GetAsync(ElasticDefaults.StateRatingMean);

                // Stored values that are missing, unparsable, zero or negative fall back to 4.0.
                return decimal.TryParse(state, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) && value > 0
                    ? value
                    : 4.0m;
            });

            _ratingMeanCache = mean;
        }
        catch (Exception ex)
        {
            await LogErrorThrottledAsync("RatingMeanState", _zendatraLogger.Text("Index.StatsService.Core.MeanReadError"), ex);
            // On failure 4.0 is kept on this instance, so it is not read again through it.
            _ratingMeanCache = 4.0m;
        }

        return _ratingMeanCache.Value;
    }

    /// <summary>
    /// Batch-looks up the stats rows for the given product IDs.
    /// </summary>
    public async Task<IList<ElasticProductStats>> GetStatsAsync(IList<int> productIds)
    {
        var result = new List<ElasticProductStats>();

        if (productIds == null || productIds.Count == 0)
            return result;

        try
        {
            // Duplicates are removed and the lookup runs in chunks; every store lane of each
            // product is returned, store 0 included.
            foreach (var batch in productIds.Distinct().Chunk(BatchSize))
            {
                var ids = batch.ToList();

                var rows = await _statsRepository.Table
                    .Where(item => ids.Contains(item.ProductId))
                    .ToListAsync();

                result.AddRange(rows);
            }
        }
        catch (Exception ex)
        {
            // On an error the rows of earlier batches are still returned, so the result may be
            // partial rather than empty.
            await LogErrorThrottledAsync("StatsLoad", _zendatraLogger.Text("Index.StatsService.Core.LoadError"), ex);
        }

        return result; // Degrade to a neutral boost rather than failing the query
    }

    #endregion

    #region Nested classes

    /// <summary>
    /// Sold quantity of one product in one store on one UTC day, as read by
    /// LoadBestSellerRowsAsync.
    /// </summary>
    private sealed class BestSellerRow
    {
        public int ProductId { get; set; }

        public int StoreId { get; set; }

        public DateTime Day { get; set; }

        public int Quantity { get; set; }
    }

    /// <summary>
    /// Product state used to decide whether stats rows are kept and pushed, and to which grouped
    /// parent a variant's sales are credited.
    /// </summary>
    private sealed class ProductPushFlags
    {
        public int ParentGroupedProductId { get; set; }

        public bool Deleted { get; set; }

        public bool Published { get; set; }

        public bool VisibleIndividually { get; set; }
    }

    #endregion
}
