/*
 * Reads the stored rebuild state, asks the locker whether the rebuild task runs, logs a failed
 * rebuild through a scope of its own, and after a rebuild rewrites the doc-state rows of the
 * products just indexed. Each of these handles its own errors. A failed lock check returns null, a
 * failure to log is dropped, and a failed reconcile leaves only a debug note.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Logging;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Index;


namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <inheritdoc />
public partial class RebuildService : IRebuildService
{
    private static async Task LogExceptionAsync(
        Microsoft.Extensions.DependencyInjection.IServiceScopeFactory serviceScopeFactory,
        Exception exception)
    {
        try
        {
            // The logger comes from a scope created for this call and disposed with it. The method
            // is static and uses only the factory passed in, not the service's fields.
            await using var scope = serviceScopeFactory.CreateAsyncScope();
            var logger = scope.ServiceProvider.GetRequiredService<ILogger>();
            await logger.ErrorAsync($"[ElasticSearch] Rebuild failed: {exception.Message}", exception);
        }
        catch
        {
            // swallow logging failures
        }
    }

    /// <inheritdoc />
    public async Task<(RebuildState state, DateTime? lastSeenOnUtc)> ReadStateAsync()
    {
        var raw = await _stateStore.GetAsync(ElasticDefaults.StateRebuild);
        var state = DeserializeState(raw, out var lastSeenOnUtc);
        return (state, lastSeenOnUtc);
    }

    /// <inheritdoc />
    public async Task<bool?> IsRebuildTaskRunningAsync()
    {
        try { return await _locker.IsTaskRunningAsync(ElasticDefaults.RebuildLockKey); }
        catch (Exception ex)
        {
            await DebugAsync($"[ElasticSearch] EngineJobRunningAsync failed: {ex.Message}");
            return null;
        }
    }

    private async Task ReconcileAsync(string indexName, IList<int> productIds, IDictionary<int, string> hashes)
    {
        // A null or empty list returns at once, without touching doc-state.
        if (productIds is not { Count: > 0 })
            return;

        try
        {
            var docStateIndex = await _docStateGuard.GetIndexAsync();
            // Rows are written only when the doc-state guard names exactly this index, compared
            // ordinally. Otherwise a debug note is written and doc-state stays as it was.
            if (string.Equals(docStateIndex, indexName, StringComparison.Ordinal))
            {
                var nowUtc = DateTime.UtcNow;
                var query = productIds.Distinct();

                // Ids without a hash are skipped, and Distinct gives each remaining product one
                // row stamped with the same nowUtc.
                var rows = query
                    .Where(hashes.ContainsKey)
                    .Select(productId => new ElasticDocState
                    {
                        ProductId = productId,
                        DocHash = hashes[productId],
                        IndexedOnUtc = nowUtc
                    })
                    .ToList();

                if (rows.Count > 0)
                {
                    var ids = rows.Select(row => row.ProductId).ToList();
                    // Existing rows of these products are deleted before the new ones are
                    // inserted, so a product never gets a second row from this step.
                    await _docStateRepository.DeleteAsync(x => ids.Contains(x.ProductId));
                    await _docStateRepository.InsertAsync(rows, false);
                }
            }
            else
            {
                await DebugAsync($"[ElasticSearch] RebuildService reconcile skipped: engine index is '{docStateIndex ?? "(none)"}', target is '{indexName}'.");
            }
        }
        catch (Exception ex)
        {
            // A failure here is only noted at debug level; the rebuild that called it still goes
            // on to record success.
            await DebugAsync($"[ElasticSearch] RebuildService reconcile failed: {ex.Message}");
        }
    }
}
