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
    public async Task<(RebuildState state, DateTime? queuedAt)> GetStatusAsync()
    {
        var raw = await _stateStore.GetAsync(RebuildStateKey);
        var st = ParseState(raw, out var queued);
        return (st, queued);
    }

    /// <inheritdoc />
    public async Task<bool?> EngineJobRunningAsync()
    {
        try { return await _locker.IsTaskRunningAsync(ElasticDefaults.RebuildLockKey); }
        catch (Exception ex)
        {
            await LogAsync($"[ElasticSearch] EngineJobRunningAsync failed: {ex.Message}");
            return null;
        }
    }

    private async Task ReconcileAsync(string indexName, IList<int> productIds, IDictionary<int, string> hashes)
    {
        if (productIds is not { Count: > 0 })
            return;

        try
        {
            var engineIndex = await index.GetIndexAsync();
            if (string.Equals(engineIndex, indexName, StringComparison.Ordinal))
            {
                var nowUtc = DateTime.UtcNow;
                var query = productIds.Distinct();
                var hashMap = hashes;

                var rows = query
                    .Where(hashMap.ContainsKey)
                    .Select(productId => new ElasticDocState
                    {
                        ProductId = productId,
                        DocHash = hashMap[productId],
                        IndexedOnUtc = nowUtc
                    })
                    .ToList();

                if (rows.Count > 0)
                {
                    var ids = rows.Select(row => row.ProductId).ToList();
                    await repository.DeleteAsync(x => ids.Contains(x.ProductId));
                    await repository.InsertAsync(rows, false);
                }
            }
            else
            {
                await LogAsync($"[ElasticSearch] RebuildService reconcile skipped: engine index is '{engineIndex ?? "(none)"}', target is '{indexName}'.");
            }
        }
        catch (Exception ex)
        {
            await LogAsync($"[ElasticSearch] RebuildService reconcile failed: {ex.Message}");
        }
    }
}
