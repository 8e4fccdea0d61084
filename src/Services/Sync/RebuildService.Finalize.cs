/*
 * Closes out a rebuild in a fixed order of independent steps. The two state markers are removed
 * only when they still hold the values read when the rebuild started, compared ordinally. The
 * index manager is then invalidated and the sync kicked. All messages go through DebugAsync, which
 * writes only when showDebugInfo is on, so step failures leave no trace when it is off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync
{
    public partial class RebuildService : IRebuildService
    {
        /// <summary>
        /// Post-import cleanup of a rebuild: removes old index generations, drains the queue rows covered
        /// by the snapshot, clears the markers that were set when the rebuild started and refreshes local
        /// caches. Every step is best-effort; failures are written to the debug log and the next step runs.
        /// </summary>
        private async Task FinalizeRebuildAsync(IList<(int Id, DateTime EnqueuedOnUtc)> coveredQueueRows,
            string rebuildRequiredAtStart, string fullPassRequestedAtStart)
        {
            try
            {
                await _indexManager.DeleteOldGenerationsAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                await DebugAsync("Rebuild: failed to delete old index generations: " + ex.Message);
            }

            try
            {
                // A null or empty list drains nothing, and the rows are left for the normal queue
                // run.
                if (coveredQueueRows != null && coveredQueueRows.Count > 0)
                {
                    int drained = await DrainPendingAsync(coveredQueueRows);

                    if (drained > 0)
                        await DebugAsync("Rebuild complete, drained " + drained.ToString(CultureInfo.InvariantCulture) + " queue entries accumulated during the run");
                }
            }
            catch (Exception ex)
            {
                await DebugAsync("Rebuild: failed to snapshot queue rows, re-queue scheduled: " + ex.Message);
            }

            try
            {
                string rebuildRequiredNow = await _stateStore.GetAsync(ElasticDefaults.StateRebuildRequired);
                if (!string.IsNullOrEmpty(rebuildRequiredNow))
                {
                    // The flag is removed only if it still equals the value read at start. For
                    // example, if RequestManualRebuildAsync rewrote it during the rebuild, the new
                    // text differs and is kept.
                    if (string.Equals(rebuildRequiredNow, rebuildRequiredAtStart, StringComparison.Ordinal))
                        await _stateStore.RemoveAsync(ElasticDefaults.StateRebuildRequired);
                    else
                        await DebugAsync("Rebuild: UI flag was updated during rebuild; preserving new value " + rebuildRequiredNow);
                }
            }
            catch (Exception ex)
            {
                await DebugAsync("Rebuild: failed to clear admin UI flag marker: " + ex.Message);
            }

            try
            {
                // Only a marker that existed at start is considered. A marker first set during the
                // rebuild is left in place.
                if (!string.IsNullOrEmpty(fullPassRequestedAtStart))
                {
                    string fullPassRequestedNow = await _stateStore.GetAsync(ElasticDefaults.StateFullPassRequested);
                    // Equal values mean the marker was not changed, so it is removed. A different
                    // non-empty value is kept and logged, and an empty current value needs no
                    // action.
                    if (string.Equals(fullPassRequestedNow, fullPassRequestedAtStart, StringComparison.Ordinal))
                    {
                        await _stateStore.RemoveAsync(ElasticDefaults.StateFullPassRequested);
                        await DebugAsync("Rebuild: full-pass deferral cleared after OpenSearch was already closed: " + fullPassRequestedAtStart);
                    }
                    else if (!string.IsNullOrEmpty(fullPassRequestedNow))
                    {
                        await DebugAsync("Rebuild: full-pass deferral updated during rebuild; preserving new value " + fullPassRequestedNow);
                    }
                }
            }
            catch (Exception ex)
            {
                await DebugAsync("Rebuild: failed to clear full-pass deferral marker: " + ex.Message);
            }

            try
            {
                // Both calls share one try block, so if Invalidate throws, the kick is skipped and
                // only the failure is logged.
                _indexManager.Invalidate();

                _syncKicker.Kick();
            }
            catch (Exception ex)
            {
                await DebugAsync("Rebuild: failed to refresh local plugin caches: " + ex.Message);
            }
        }

        /// <summary>
        /// Best-effort write of a debug message into the rebuild log. No-op unless the operator has
        /// explicitly enabled the debug toggle.
        /// </summary>
        private async Task DebugAsync(string message)
        {
            if (!_settings.showDebugInfo)
                return;

            await _zendatraLogger.LogMessageAsync(message);
        }
    }
}
