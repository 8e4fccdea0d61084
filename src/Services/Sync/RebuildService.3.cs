using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Domain;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync
{
    public partial class RebuildService : IRebuildService
    {
        #region Methods

        /// <summary>
        /// Executes a rebuild job and updates the persisted rebuild state.
        /// </summary>
        /// <param name="finalStatus">The status to persist when the rebuild does not succeed.</param>
        /// <returns>The final persisted rebuild state after the job completes, is cancelled, or fails.</returns>
        public async Task<RebuildState> RunAsync(RebuildStatus finalStatus)
        {
            await RebuildLock.WaitAsync();
            try
            {
                var (state, cancelSinceUtc) = await GetRuntimeStateAsync();

                if (state.Status != RebuildStatus.Running || IsCancelRequested(state, cancelSinceUtc) || await IsCancelRequestedAsync() != false)
                    return state;

                var targetIndexName = state.IndexName;
                bool? rebuildResult = string.IsNullOrEmpty(targetIndexName)
                    ? false
                    : await ExecuteRebuildAsync(targetIndexName);

                state.FinishedOnUtc = DateTime.UtcNow;

                if (rebuildResult == true)
                {
                    state.Status = RebuildStatus.Succeeded;
                    state.Message = $"Rebuild completed | index={targetIndexName}";
                }
                else
                {
                    state.Status = finalStatus;
                    state.Message = finalStatus == RebuildStatus.Cancelled
                        ? "Rebuild cancelled by user."
                        : "Rebuild failed.";

                    if (rebuildResult == null)
                        state.Message += $" | index={targetIndexName}";
                }

                await StoreStateAsync(state);

                try
                {
                    var servingIndexName = await _elasticServingPlanService.GetServingIndexNameAsync();
                    await _indexPublishManagerService.ResetAsync(servingIndexName ?? string.Empty);
                }
                catch (Exception ex)
                {
                    await LogAsync($"RebuildService reset failed. {ex.Message}");
                }

                if (rebuildResult == false && !string.IsNullOrEmpty(targetIndexName))
                    await DeleteIndexAsync(targetIndexName);

                await LogAsync($"RebuildService.RunAsync finished | status={state.Status} | message={state.Message}");

                try
                {
                    if (state.Status == RebuildStatus.Failed)
                        await _nopLogger.WarningAsync($"Rebuild: {state.Message}");
                    else
                        await _nopLogger.InformationAsync($"Rebuild: {state.Message}");
                }
                catch
                {
                    // best-effort logging
                }

                return state;
            }
            finally
            {
                RebuildLock.Release();
            }
        }
        #endregion
    }
}
