/*
 * Supports the background rebuild: taking a capped snapshot of pending queue rows, saving the
 * serialized rebuild state, and running a rebuild in its own scope under a lock kept alive by a
 * heartbeat. A snapshot failure or overflow is written to the debug log and returned as null. A
 * failed state save is only logged, so callers must cope with a null snapshot and an unsaved
 * state.
 */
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
    public async Task<IList<(int Id, DateTime EnqueuedOnUtc)>> GetQueueSnapshotAsync()
    {
        try
        {
            const int take = 200_000;
            var pending = (int)QueueItemStatus.Pending;

            // Critical selection: only rows pending, take a cap to protect DB/memory
            var rows = await _queueItemRepository.Table
                .Where(x => x.Status == pending)
                .Select(x => new { x.Id, x.EnqueuedOnUtc })
                .Take(take + 1)
                .ToListAsync();

            // Reading one row past the cap detects overflow without a count query. With take at
            // 200000, getting 200001 rows back means the snapshot is refused as a whole rather
            // than cut short.
            if (rows.Count > take)
            {
                await DebugAsync($"Rebuild: queue snapshot capped at {take} rows. " +
                                 $"Switch to 'apply-as-we-stream' for unbounded queues.");
                return null;
            }

            return rows.Select(row => (row.Id, row.EnqueuedOnUtc)).ToList();
        }
        catch (Exception ex)
        {
            await DebugAsync($"Rebuild: failed to snapshot queue — {ex.Message}");
            return null;
        }
    }

    public async Task SetStateAsync(RebuildState state)
    {
        try
        {
            await _stateStore.SetAsync(ElasticDefaults.StateRebuild, SerializeState(state));
        }
        catch (Exception ex)
        {
            await DebugAsync($"Rebuild: failed to save rebuild state — {ex.Message}");
        }
    }

    /// <summary>
    /// Each exit path calls TrySetResult(false), so a caller awaiting startedSignal is released
    /// even when the rebuild throws. TrySetResult leaves the signal unchanged if RebuildAsync
    /// already completed it.
    /// </summary>
    private static async Task RunExclusiveRebuildAsync(TaskCompletionSource<bool> startedSignal, string reason,
        IServiceScopeFactory serviceScopeFactory)
    {
        try
        {
            // the rebuild runs under the rebuild lock, renewed by a heartbeat
            await using var scope = serviceScopeFactory.CreateAsyncScope();
            var locker = scope.ServiceProvider.GetRequiredService<ILocker>();
            var rebuildService = scope.ServiceProvider.GetRequiredService<IRebuildService>();

            await locker.RunWithHeartbeatAsync(ElasticDefaults.RebuildLockKey, RebuildLockExpiration, RebuildLockHeartbeatInterval,
                ct => rebuildService.RebuildAsync(reason, startedSignal, ct));

            startedSignal.TrySetResult(false);
            // The queue sync is kicked only after the locked rebuild has returned without
            // throwing.
            scope.ServiceProvider.GetRequiredService<ISyncKicker>().Kick();
        }
        catch (Exception ex)
        {
            // don’t leave callers waiting if something blows up before we mark running
            startedSignal.TrySetResult(false);
            await LogExceptionAsync(serviceScopeFactory, ex);
        }
    }
}
