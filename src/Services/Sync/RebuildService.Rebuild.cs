/*
 * Runs one full rebuild. It creates a fresh index, loads every eligible product into it in
 * id-ordered bulk batches and stores progress after each batch. It then points the alias at the
 * new index, rewrites doc-state to the hashes the bulk accepted and hands the flags and queue
 * snapshot read at the start to FinalizeRebuildAsync. Any exception ends the run as Cancelled or
 * Failed, deletes the new index if it was created and logs only failures. FinishStaleStateAsync
 * separately closes a stored Running state with the status it is given.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Indexing;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// The rebuild itself, and the clean-up of a Running state whose task no longer runs.
/// </summary>
public partial class RebuildService
{
    #region Methods

    /// <summary>
    /// Marks a Running state whose task no longer runs as finished with the given status.
    /// </summary>
    private async Task<RebuildState> FinishStaleStateAsync(RebuildStatus status)
    {
        // The stored state is re-read, so the index name, counts and reason of the stopped run are
        // kept; only status, finish time and message change.
        var (state, _) = await ReadStateAsync();
        state.Status = status;
        state.FinishedOnUtc = DateTime.UtcNow;
        state.Message = "The rebuild stopped without finishing: " + status;
        await SetStateAsync(state);
        return state;
    }

    /// <summary>
    /// Builds a new index generation from every eligible product, serves it and resets doc-state to it;
    /// on failure or cancellation the new index is deleted.
    /// </summary>
    public async Task RebuildAsync(string reason, TaskCompletionSource<bool> startedSignal, CancellationToken cancellationToken)
    {
        var state = new RebuildState { Status = RebuildStatus.Running, Reason = reason, StartedOnUtc = DateTime.UtcNow };
        string indexName = null;
        try
        {
            // These values are read before the new index exists and are passed unchanged to
            // FinalizeRebuildAsync once the rebuild has succeeded.
            var rebuildRequiredAtStart = await _stateStore.GetAsync(ElasticDefaults.StateRebuildRequired);
            var fullPassRequestedAtStart = await _stateStore.GetAsync(ElasticDefaults.StateFullPassRequested);
            var snapshot = await GetQueueSnapshotAsync();

            var created = await _indexManager.CreateIndexAsync(true, cancellationToken);
            if (!created.Success)
                throw new InvalidOperationException(created.Error);

            indexName = state.IndexName = created.IndexName;
            state.Total = await _documentBuilder.CountEligibleProductsAsync(cancellationToken);
            state.Message = "Loading " + indexName;
            await SetStateAsync(state);
            // The caller is signalled only once the index exists and the Running state is stored.
            // A failure before this point leaves the signal unset.
            startedSignal.TrySetResult(true);

            var meta = await _indexManager.GetIndexMetaAsync(indexName, cancellationToken);
            var hashes = new Dictionary<int, string>();
            var lastId = 0;
            while (true)
            {
                // Keyset paging: a batch of ids [3, 8, 15] sets lastId to 15 for the next call,
                // and an empty batch ends the load.
                var productIds = await _documentBuilder.GetEligibleProductIdsAsync(lastId, ElasticDefaults.BulkBatchSize, cancellationToken);
                if (productIds.Count == 0)
                    break;

                lastId = productIds.Max();
                var documents = (await _documentBuilder.BuildAsync(productIds, meta, cancellationToken)).Where(document => document.Eligible).ToList();
                var bulk = await BatchOperation.SendBulkAsync(_engineClient, indexName, false,
                    documents.Select(document => BatchOperation.BatchEntry.CreateIndex(document.ProductId, document.Json, 0)).ToList(), cancellationToken);
                // Only an unsupported operation aborts the run. Per-document failures are just
                // counted in Failed, and the load goes on.
                if (bulk.UnsupportedOperation)
                    throw new InvalidOperationException(bulk.RequestError);

                // Only documents the bulk reports as indexed get a hash, so doc-state is later
                // written only for documents that are in the new index.
                foreach (var document in documents.Where(document => bulk.Indexed.Contains(document.ProductId)))
                    hashes[document.ProductId] = document.Hash;

                state.Processed += bulk.Indexed.Count;
                state.Failed += bulk.Failed.Count;
                await SetStateAsync(state);
            }

            if (!await _indexManager.FinishBulkLoadAsync(indexName, cancellationToken))
                throw new InvalidOperationException("Could not finish the bulk load of " + indexName);

            // Cancellation is checked once more before the swap, so a cancelled run never serves
            // the new index; the catch then deletes it.
            cancellationToken.ThrowIfCancellationRequested();
            if (!await _indexManager.SwapAliasAsync(indexName, cancellationToken))
                throw new InvalidOperationException("Could not point the alias at " + indexName);

            // The guard is reset first because ReconcileAsync writes rows only when the guard's
            // index equals indexName.
            await _docStateGuard.ResetAsync(indexName);
            await ReconcileAsync(indexName, hashes.Keys.ToList(), hashes);

            state.Status = RebuildStatus.Succeeded;
            state.FinishedOnUtc = DateTime.UtcNow;
            state.Message = $"Rebuild completed | index={indexName}";
            await SetStateAsync(state);

            await FinalizeRebuildAsync(snapshot, rebuildRequiredAtStart, fullPassRequestedAtStart);
        }
        catch (Exception exception)
        {
            // The status follows the token, not the exception type: any exception raised once
            // cancellation is requested counts as Cancelled.
            state.Status = cancellationToken.IsCancellationRequested ? RebuildStatus.Cancelled : RebuildStatus.Failed;
            state.FinishedOnUtc = DateTime.UtcNow;
            state.Message = state.Status == RebuildStatus.Cancelled ? "Rebuild cancelled by user." : "Rebuild failed: " + exception.Message;
            await SetStateAsync(state);

            // indexName is set only after creation succeeded, so a failure before that deletes
            // nothing.
            if (!string.IsNullOrEmpty(indexName))
                await _indexManager.DeleteIndexAsync(indexName);

            if (state.Status == RebuildStatus.Failed)
                await LogExceptionAsync(_serviceScopeFactory, exception);
        }
    }

    #endregion
}
