using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public class DocStateGuard : IDocStateGuard
{
    private const int ChunkSize = 1000;

    private readonly ElasticSearchSettings _settings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IElasticStateStore _stateStore;
    private readonly IRepository<ElasticDocState> _docStateRepository;

    public DocStateGuard(
        ElasticSearchSettings settings,
        ZENDATRALogger zendatraLogger,
        IElasticStateStore stateStore,
        IRepository<ElasticDocState> docStateRepository)
    {
        _settings = settings;
        _zendatraLogger = zendatraLogger;
        _stateStore = stateStore;
        _docStateRepository = docStateRepository;
    }

    public async Task EnsureAsync(string servingIndex)
    {
        servingIndex = Normalize(servingIndex);
        if (servingIndex == null)
            return;

        // Isolate from the nop transaction running the caller's NotifyEntityUpdated:
        // our delete + store-set must be committed even if that outer transaction
        // rolls back later (otherwise the reset would vanish and the index would
        // diverge again on the next run).
        using (CreateIsolatedScope())
        {
            var storedIndex = Normalize(await _stateStore.GetAsync(ElasticDefaults.StateDocStateIndex));

            // Stored index is current -> incremental mode, nothing to do.
            if (string.Equals(storedIndex, servingIndex, System.StringComparison.Ordinal))
                return;

            // The serving index has changed (or the state store was lost) while
            // change-tracking may still believe everything is in sync. The safe
            // move is to forget all doc-state so the next import processes
            // (and hash-checks) every product.
            var deleted = await ClearAllStateAsync();

            // Order matters for crash-safety: forget first, then adopt the new
            // serving index. If we crash between the two statements, on the next
            // run the store still holds the OLD index, so the check
            // "stored != current" is true again and we retry the reset.
            await StoreIndexAsync(servingIndex);

            await LogAsync($"[DocStateGuard] Serving index changed '{storedIndex ?? "(none)"}' -> '{servingIndex}'. " +
                           $"Reset doc-state ({deleted} record(s)) for full re-sync.");
        }
    }

    public async Task ResetAsync(string indexName)
    {
        indexName = Normalize(indexName);

        // Same isolation: each statement below commits immediately so the reset
        // survives the surrounding import transaction.
        using (CreateIsolatedScope())
        {
            var deleted = await ClearAllStateAsync();

            await StoreIndexAsync(indexName);

            // Clear once more after the index was stored.
            deleted += await ClearAllStateAsync();

            await LogAsync($"[DocStateGuard] Forced purge: cleared doc-state ({deleted} record(s)) for index '{indexName ?? "(none)"}'; " +
                           "it will be fully rebuilt on the next incremental run.");
        }
    }

    /// <summary>
    /// Removes doc-state records only for the given products.
    ///
    /// Every delete is small and commits on its own, so the state cleanup
    /// survives even if the caller's surrounding nop save transaction rolls back.
    /// </summary>
    public async Task ForgetAsync(IEnumerable<int> productIds)
    {
        if (productIds == null)
            return;

        var ids = productIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0)
            return;

        using (CreateIsolatedScope())
        {
            foreach (var chunk in ids.Chunk(ChunkSize))
            {
                var chunkIds = chunk.ToList();
                await _docStateRepository.DeleteAsync(state => chunkIds.Contains(state.ProductId));
            }
        }
    }

    public async Task<string> GetIndexAsync()
    {
        return Normalize(await _stateStore.GetAsync(ElasticDefaults.StateDocStateIndex));
    }

    /// <summary>
    /// Deletes all doc-state records and returns how many were removed.
    /// </summary>
    private async Task<int> ClearAllStateAsync()
    {
        return await _docStateRepository.DeleteAsync(state => state.Id > 0);
    }

    private async Task StoreIndexAsync(string indexName)
    {
        if (indexName == null)
            await _stateStore.RemoveAsync(ElasticDefaults.StateDocStateIndex);
        else
            await _stateStore.SetAsync(ElasticDefaults.StateDocStateIndex, indexName);
    }

    private Task LogAsync(string message)
    {
        if (!_settings.showDebugInfo)
            return Task.CompletedTask;

        return _zendatraLogger.LogMessageAsync(message);
    }

    private static TransactionScope CreateIsolatedScope()
    {
        return new TransactionScope(TransactionScopeOption.Suppress, TransactionScopeAsyncFlowOption.Enabled);
    }

    private static string Normalize(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
