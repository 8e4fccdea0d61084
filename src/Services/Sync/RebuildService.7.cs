using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class RebuildService : IRebuildService
{
    public async Task<IList<(int EntityId, DateTime ExpectedEnqueuedOnUtc)>> GetQueueSnapshotAsync()
    {
        try
        {
            const int take = 200_000;
            var pending = (int)QueueItemStatus.Pending;

            // Critical selection: only rows pending, take a cap to protect DB/memory
            var rows = await _queueRepository.Table
                .Where(x => x.Status == pending)
                .Select(x => new { x.Id, x.EnqueuedOnUtc })
                .Take(take + 1)
                .ToListAsync();

            if (rows.Count > take)
            {
                await LogWarningAsync($"Rebuild: queue snapshot capped at {take} rows. " +
                                      $"Switch to 'apply-as-we-stream' for unbounded queues.");
                return null;
            }

            return rows.Select(row => (row.Id, row.EnqueuedOnUtc)).ToList();
        }
        catch (Exception ex)
        {
            await LogWarningAsync($"Rebuild: failed to snapshot queue — {ex.Message}");
            return null;
        }
    }

    public async Task SetStateAsync(RebuildState state)
    {
        try
        {
            await RebuildStateStore.SetAsync(RebuildStateKey, SerializeState(state));
        }
        catch (Exception ex)
        {
            await LogWarningAsync($"Rebuild: failed to save rebuild state — {ex.Message}");
        }
    }

    private static async Task RunExclusiveRebuildAsync(TaskCompletionSource<bool> startedSignal, string reason,
        IServiceScopeFactory serviceScopeFactory)
    {
        try
        {
            // exclusive rebuild lock key (any name you like)
            await using var scope = serviceScopeFactory.CreateAsyncScope();
            var locker = scope.ServiceProvider.GetRequiredService<ILocker>();
            var rebuildService = scope.ServiceProvider.GetRequiredService<IRebuildService>();

            await locker.RunWithHeartbeatAsync(ElasticDefaults.RebuildLockKey, RebuildLockExpiration, RebuildLockHeartbeatInterval,
                ct => rebuildService.RebuildAsync(reason, startedSignal, ct));

            startedSignal.TrySetResult(false);
            scope.ServiceProvider.GetRequiredService<ISyncKicker>().Kick();
        }
        catch (Exception ex)
        {
            // don’t leave callers waiting if something blows up before we mark running
            startedSignal.TrySetResult(false);
            await WindDownAsync(serviceScopeFactory, ex);
        }
    }
}
