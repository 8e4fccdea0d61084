using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Indexing;
using MelveVo.Plugin.Search.Elastic.Services.Index;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// The steps of a queue run: the product sync (build, bulk send, doc-state), the dependent rows and the
/// completion of the claimed rows.
/// </summary>
public partial class QueueProcessor
{
    #region Helpers

    private static string FormatFlag(bool flag) => flag ? TrueStateValue : "0";
    private static bool IsRebuildActive(RebuildState state) => state?.Status == RebuildStatus.Running || FinishedRecently(state);
    private static bool ShouldLogAsError(string kind) => kind == nameof(LogErrorAsync);

    private Task ReleaseClaimsAsync(SyncContext context) => ReleaseClaimsAsync(context.ClaimToken, context.ClaimedQueueItemIds);

    private async Task<Dictionary<int, HashSet<int>>> ResolveProductIdsAsync(IList<ElasticQueueItem> rows, SyncContext context, CancellationToken cancellationToken)
        => context.ProductsByRow = await ExpandWithParentsAsync(rows, context, cancellationToken);

    private Task LogWarningAsync(string source, string message, Exception exception) => LogDebugErrorAsync($"{source} {message}", exception, nameof(LogWarningAsync));
    private Task LogErrorAsync(string source, string message, Exception exception) => LogDebugErrorAsync($"{source} {message}", exception, nameof(LogErrorAsync));
    private Task LogErrorAsync(string message) => LogErrorAsync(nameof(QueueProcessor), message, null);

    #endregion

    #region Steps

    /// <summary>
    /// Reports a doc-state that does not belong to the serving index (its reset did not hold).
    /// </summary>
    private async Task<string> GetDocStateMismatchAsync(string servingIndex)
    {
        var docStateIndex = await _docStateGuard.GetIndexAsync();
        return string.Equals(docStateIndex, servingIndex, StringComparison.Ordinal)
            ? null
            : $"doc-state belongs to '{docStateIndex}', the serving index is '{servingIndex}'";
    }

    /// <summary>
    /// Grouped parents of the products, by child id.
    /// </summary>
    private Task<ILookup<int, int>> GetParentsByChildAsync(ISet<int> productIds)
        => LoadLookupAsync(productIds, async ids => await _productRepository.Table
            .Where(product => ids.Contains(product.Id) && product.ParentGroupedProductId > 0 && product.ParentGroupedProductId != product.Id)
            .Select(product => new KeyValuePair<int, int>(product.Id, product.ParentGroupedProductId))
            .ToListAsync());

    /// <summary>
    /// Dependent rows wait for a later run once a rebuild took over the rows or the run used its time.
    /// </summary>
    private bool ShouldDeferDependentRows(SyncContext context)
    {
        if (context.DeferredRowIds.Count == 0 && context.Timer.Elapsed < InFlightTimeout)
            return false;

        context.PendingReason ??= RebuildRunningMessage;
        return true;
    }

    /// <summary>
    /// Builds the documents of the products, sends them to the alias (index when eligible, delete otherwise),
    /// records doc-state and marks the rows whose products failed.
    /// </summary>
    private async Task SyncProductsAsync(IList<int> productIds, SyncContext context, QueueRunResult result, CancellationToken cancellationToken)
    {
        if (await TryStartMassChangeRebuildAsync(result, productIds.Count))
        {
            context.DeferredRowIds.UnionWith(context.ClaimedQueueItemIds);
            context.PendingReason = RebuildRunningMessage;
            return;
        }

        var meta = await _indexManager.GetServingMetaAsync();
        var documents = new List<ProductDocument>();
        try
        {
            documents.AddRange(await _productDocumentBuilder.BuildAsync(productIds, meta, cancellationToken));
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // one product that cannot be built fails its own rows only
            foreach (var productId in productIds)
            {
                try
                {
                    documents.AddRange(await _productDocumentBuilder.BuildAsync(new[] { productId }, meta, cancellationToken));
                }
                catch (Exception productException) when (!cancellationToken.IsCancellationRequested)
                {
                    context.ProductFailures[productId] = new ElasticFailure(productException.Message, false);
                }
            }
        }

        await TouchClaimAsync(context);

        var states = new Dictionary<int, ElasticDocState>();
        foreach (var chunk in productIds.Chunk(LookupChunkSize))
            foreach (var state in await _docStateRepository.Table.Where(state => chunk.Contains(state.ProductId)).ToListAsync(cancellationToken))
                states.TryAdd(state.ProductId, state);

        var entries = new List<BatchOperation.BatchEntry>();
        var operations = new Dictionary<int, Operation>();
        foreach (var document in documents)
        {
            if (document.Eligible && states.TryGetValue(document.ProductId, out var state) && state.DocHash == document.Hash)
            {
                context.AlreadySyncedCount++;
                continue;
            }

            entries.Add(document.Eligible
                ? BatchOperation.BatchEntry.CreateIndex(document.ProductId, ToSingleLineJson(document.Json), 0)
                : BatchOperation.BatchEntry.CreateDelete(document.ProductId, 0));
            operations[document.ProductId] = new Operation { ProductId = document.ProductId, Deleted = !document.Eligible, DocHash = document.Hash };
        }

        var bulk = await BatchOperation.SendBulkAsync(_engineClient, _indexManager.GetAliasName(), true, entries, cancellationToken);
        foreach (var failure in bulk.Failed)
            context.ProductFailures[failure.Identifier] = new ElasticFailure(failure.Reason, failure.Status == 400);
        if (bulk.UnsupportedOperation)
            context.AbortReason ??= bulk.RequestError;

        var applied = bulk.Indexed.Concat(bulk.Ignored).Select(id => operations[id]).ToList();
        await ApplyOperationsAsync(applied, states, DateTime.UtcNow);
        result.Indexed += applied.Count(operation => !operation.Deleted);
        result.Deleted += applied.Count(operation => operation.Deleted);

        foreach (var (rowId, rowProductIds) in context.ProductsByRow)
        {
            var failedId = rowProductIds.FirstOrDefault(context.ProductFailures.ContainsKey);
            if (failedId > 0)
                context.RowFailures.TryAdd(rowId, context.ProductFailures[failedId]);
        }
    }

    /// <summary>
    /// Resolves the category, manufacturer, tag and specification rows to their products and syncs those
    /// not synced in this run already; a row whose entity is unchanged since it was last indexed is skipped.
    /// </summary>
    private async Task ProcessDependentRowsAsync(IList<ElasticQueueItem> rows, Dictionary<int, Fingerprint> fingerprintsByRow,
        HashSet<int> syncedProductIds, SyncContext context, QueueRunResult result, CancellationToken cancellationToken)
    {
        var productsByRow = await ResolveDependentRowsAsync(rows, context, cancellationToken);
        var productIds = new HashSet<int>();
        foreach (var row in rows)
        {
            if (IsUnchanged(fingerprintsByRow, row, context.ServingIndex))
            {
                result.Skipped++;
                continue;
            }

            context.DependentProcessedCount++;
            if (productsByRow[row.Id].Count == 0)
                context.DependentUnresolvedCount++;

            context.ProductsByRow[row.Id] = productsByRow[row.Id];
            productIds.UnionWith(productsByRow[row.Id].Where(id => !syncedProductIds.Contains(id)));
        }

        context.DependentResolvedCount = productIds.Count;
        if (productIds.Any())
            await SyncProductsAsync(productIds.OrderBy(id => id).ToList(), context, result, cancellationToken);

        var fingerprints = rows
            .Where(row => !context.RowFailures.ContainsKey(row.Id) && !context.DeferredRowIds.Contains(row.Id))
            .Select(row => GetFingerprint(fingerprintsByRow, row))
            .Where(fingerprint => fingerprint != null)
            .ToList();
        await RebuildFingerprintsAsync(fingerprints, context.ServingIndex);
    }

    /// <summary>
    /// Fingerprints (name texts hashed, and the value stored when the entity was last indexed) of the
    /// entities of the dependent rows, by row id.
    /// </summary>
    private async Task<Dictionary<int, Fingerprint>> LoadFingerprintsAsync(IList<ElasticQueueItem> rows)
    {
        var fingerprints = new Dictionary<int, Fingerprint>();
        foreach (var group in rows.GroupBy(row => (QueueItemKind)row.Kind))
        {
            var entityIds = group.Select(row => row.EntityId).Distinct().ToList();
            var names = await LoadEntityNamesAsync(entityIds, group.Key);
            var localizedNames = await LoadLocalizedPropertiesAsync(group.Key.ToString(), entityIds);
            var keys = group.ToDictionary(row => row.Id, row => ElasticDefaults.StateFingerprintPrefix + ToInvariant(row.Kind) + "." + ToInvariant(row.EntityId));
            var storedValues = await LoadStateValuesAsync(keys.Values.ToList());

            foreach (var row in group)
            {
                string currentHash = null;
                if (names.TryGetValue(row.EntityId, out var text) && text != null)
                {
                    var localized = localizedNames[row.EntityId].Select(name => LengthPrefixed(ToInvariant(name.LanguageId), name.LocaleValue));
                    currentHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text + string.Concat(localized))));
                }

                storedValues.TryGetValue(keys[row.Id], out var storedValue);
                fingerprints[row.Id] = new Fingerprint { Key = keys[row.Id], CurrentHash = currentHash, StoredValue = storedValue };
            }
        }

        return fingerprints;
    }

    /// <summary>
    /// Deletes the done rows, backs off the failed ones and releases the claims of the deferred ones;
    /// returns the number of rows that failed for good.
    /// </summary>
    private async Task<int> FinalizeQueueRowsAsync(IList<ElasticQueueItem> rows, Dictionary<int, HashSet<int>> productIdsByRow, SyncContext context)
    {
        var openRows = rows.Where(row => !context.DeferredRowIds.Contains(row.Id)).ToList();
        var failedRows = openRows.Where(row => context.RowFailures.ContainsKey(row.Id))
            .Select(row => (row, context.RowFailures[row.Id])).ToList();

        await DeleteProcessedRowsAsync(context, openRows.Where(row => !context.RowFailures.ContainsKey(row.Id)).Select(row => row.Id).ToList());
        var failedForGood = failedRows.Any() ? await FlushFailedOutcomesAsync(failedRows, context) : 0;

        context.PendingCount = rows.Count - openRows.Count;
        await ReleaseClaimsAsync(context);
        return failedForGood;
    }

    /// <summary>
    /// Raises an automatic rebuild request: with automatic rebuilds off, a mass change sets the rebuild-required flag.
    /// </summary>
    private async Task RequestManualRebuildAsync(int pendingCount, int threshold)
    {
        await _elasticStateStore.SetAsync(ElasticDefaults.StateRebuildRequired,
            $"{MassChangeReason}: {ToInvariant(pendingCount)} > {ToInvariant(threshold)}");
    }

    /// <summary>
    /// Clears the rebuild-required flag that a mass change set, once the queue is back under the threshold.
    /// </summary>
    private async Task ClearManualRebuildRequestAsync()
    {
        var value = await _elasticStateStore.GetAsync(ElasticDefaults.StateRebuildRequired);
        if (value?.StartsWith(MassChangeReason, StringComparison.Ordinal) == true)
            await _elasticStateStore.RemoveAsync(ElasticDefaults.StateRebuildRequired);
    }

    #endregion

    #region Nested classes

    public class Fingerprint
    {
        public string Key { get; set; }
        public string StoredValue { get; set; }
        public string CurrentHash { get; set; }
    }

    private class Operation
    {
        public int ProductId { get; set; }
        public bool Deleted { get; set; }
        public string DocHash { get; set; }
    }

    private class RowFailure : ElasticFailure
    {
        public RowFailure(string message, bool fromRunError) : base(message, false)
        {
            FromRunError = fromRunError;
        }
    }

    #endregion
}
