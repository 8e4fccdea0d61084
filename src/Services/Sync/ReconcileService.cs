using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// Finds the differences between the catalogue and the index that no catalogue event queued, and queues them:
/// products changed since the last watermark, and documents missing from, left over in or older than the index.
/// </summary>
public class ReconcileService : IReconcileService
{
    #region Constants

    /// <summary>The full-pass state that <see cref="FullReconcileState"/> reads: interval level|last run.</summary>
    public const string FullPassStateKey = "sync.reconcile.full";

    // a successful full pass waits 5 min · 2^7, that is the 6 h cap, before the next one
    private const int FullPassIntervalLevel = 8;
    private const int PageSize = 1000;
    private static readonly TimeSpan LockExpiration = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan LockHeartbeat = TimeSpan.FromSeconds(30);

    #endregion

    #region Fields

    private readonly ElasticSearchSettings _settings;
    private readonly IElasticStateStore _stateStore;
    private readonly IEngineClient _engineClient;
    private readonly IIndexManager _indexManager;
    private readonly ILocker _locker;
    private readonly IProductDocumentBuilder _documentBuilder;
    private readonly IQueueWriter _queueWriter;
    private readonly IRepository<ElasticDocState> _docStateRepository;
    private readonly IRepository<ElasticQueueItem> _queueItemRepository;
    private readonly IRepository<Product> _productRepository;

    #endregion

    #region Ctor

    public ReconcileService(ElasticSearchSettings settings,
        IElasticStateStore stateStore,
        IEngineClient engineClient,
        IIndexManager indexManager,
        ILocker locker,
        IProductDocumentBuilder documentBuilder,
        IQueueWriter queueWriter,
        IRepository<ElasticDocState> docStateRepository,
        IRepository<ElasticQueueItem> queueItemRepository,
        IRepository<Product> productRepository)
    {
        _settings = settings;
        _stateStore = stateStore;
        _engineClient = engineClient;
        _indexManager = indexManager;
        _locker = locker;
        _documentBuilder = documentBuilder;
        _queueWriter = queueWriter;
        _docStateRepository = docStateRepository;
        _queueItemRepository = queueItemRepository;
        _productRepository = productRepository;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Reads the product ids of every document the alias serves, in id order.
    /// </summary>
    private async Task<HashSet<int>> GetIndexedProductIdsAsync(CancellationToken cancellationToken)
    {
        var ids = new HashSet<int>();
        var lastId = 0;
        while (true)
        {
            var body = new JsonObject
            {
                ["size"] = PageSize,
                ["_source"] = false,
                ["query"] = new JsonObject { ["range"] = new JsonObject { [IndexFields.ProductId] = new JsonObject { ["gt"] = lastId } } },
                ["sort"] = new JsonArray(new JsonObject { [IndexFields.ProductId] = "asc" })
            };
            var response = await _engineClient.SendAsync(EngineRequest.Post(_indexManager.GetAliasName() + "/_search", body.ToJsonString()), cancellationToken);
            if (!response.IsSuccess)
                throw new InvalidOperationException("The index could not be read: " + (response.Error ?? response.Body));

            using var document = JsonDocument.Parse(response.Body);
            var hits = document.RootElement.GetProperty("hits").GetProperty("hits");
            foreach (var hit in hits.EnumerateArray())
            {
                var id = int.Parse(hit.GetProperty("_id").GetString(), CultureInfo.InvariantCulture);
                ids.Add(id);
                lastId = Math.Max(lastId, id);
            }

            if (hits.GetArrayLength() < PageSize)
                return ids;
        }
    }

    /// <summary>
    /// Compares the index with the catalogue; returns the products whose documents are missing, extra or stale.
    /// </summary>
    private async Task<List<int>> FindDifferencesAsync(CancellationToken cancellationToken)
    {
        var eligibleIds = new HashSet<int>();
        var lastId = 0;
        while (true)
        {
            var page = await _documentBuilder.GetEligibleProductIdsAsync(lastId, PageSize, cancellationToken);
            if (page.Count == 0)
                break;

            eligibleIds.UnionWith(page);
            lastId = page.Max();
        }

        var indexedIds = await GetIndexedProductIdsAsync(cancellationToken);
        var staleIds = await (from state in _docStateRepository.Table
                              join product in _productRepository.Table on state.ProductId equals product.Id
                              where state.IndexedOnUtc < product.UpdatedOnUtc
                              select product.Id).ToListAsync(cancellationToken);

        return eligibleIds.Where(id => !indexedIds.Contains(id))
            .Concat(indexedIds.Where(id => !eligibleIds.Contains(id)))
            .Concat(staleIds.Where(indexedIds.Contains))
            .Distinct()
            .OrderBy(id => id)
            .ToList();
    }

    #endregion

    #region Methods

    /// <summary>
    /// Queues the products changed since the last watermark that are neither queued nor indexed since their change.
    /// </summary>
    public async Task RunWatermarkAsync(CancellationToken cancellationToken = default)
    {
        var nowUtc = DateTime.UtcNow;
        var sinceUtc = await _stateStore.GetDateAsync(ElasticDefaults.StateWatermarkUtc);
        if (sinceUtc.HasValue)
        {
            var since = sinceUtc.Value;
            var productKind = (int)QueueItemKind.Product;
            var productIds = await _productRepository.Table
                .Where(product => product.UpdatedOnUtc > since && product.UpdatedOnUtc <= nowUtc
                    && !_queueItemRepository.Table.Any(item => item.Kind == productKind && item.EntityId == product.Id)
                    && !_docStateRepository.Table.Any(state => state.ProductId == product.Id && state.IndexedOnUtc >= product.UpdatedOnUtc))
                .Select(product => product.Id)
                .ToListAsync(cancellationToken);

            await _queueWriter.EnqueueProductsAsync(productIds);
        }

        await _stateStore.SetDateAsync(ElasticDefaults.StateWatermarkUtc, nowUtc);
    }

    /// <summary>
    /// Queues the differences between the index and the catalogue; a drift past the mass-change threshold is
    /// left to a rebuild, which the rebuild-required flag asks for.
    /// </summary>
    public async Task RunNightlyAsync(CancellationToken cancellationToken = default)
    {
        if (!await _indexManager.IsServingAsync())
            return;

        var productIds = await FindDifferencesAsync(cancellationToken);
        var threshold = _settings.MassChangeRebuildThreshold;
        if (threshold > 0 && productIds.Count > threshold)
            await _stateStore.SetAsync(ElasticDefaults.StateRebuildRequired,
                $"reconcile: {productIds.Count.ToString(CultureInfo.InvariantCulture)} documents differ from the catalogue");
        else
            await _queueWriter.EnqueueProductsAsync(productIds);

        await _stateStore.SetDateAsync(ElasticDefaults.StateLastReconcileUtc, DateTime.UtcNow);
    }

    /// <summary>
    /// Runs the full comparison under <see cref="ElasticDefaults.ReconcileLockKey"/> and records when the next one is due: after the
    /// regular interval, or after a growing delay once it failed.
    /// </summary>
    public async Task RunFullPassAsync(CancellationToken cancellationToken)
    {
        await _locker.RunWithHeartbeatAsync(ElasticDefaults.ReconcileLockKey, LockExpiration, LockHeartbeat, async token =>
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, token);
            try
            {
                await RunNightlyAsync(linked.Token);
                await _stateStore.RemoveAsync(ElasticDefaults.StateFullPassFailures);
                await _stateStore.SetAsync(FullPassStateKey, FullReconcileState.FormatCursor(FullPassIntervalLevel, DateTime.UtcNow));
            }
            catch (Exception) when (!linked.IsCancellationRequested)
            {
                int.TryParse(await _stateStore.GetAsync(ElasticDefaults.StateFullPassFailures), out var failures);
                failures++;
                await _stateStore.SetAsync(ElasticDefaults.StateFullPassFailures, failures.ToString(CultureInfo.InvariantCulture));
                await _stateStore.SetAsync(FullPassStateKey, FullReconcileState.FormatCursor(failures, DateTime.UtcNow));
                throw;
            }
        });
    }

    #endregion
}
