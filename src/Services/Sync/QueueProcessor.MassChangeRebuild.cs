/*
 * Decides when so many products change at once that a full rebuild is started instead of
 * incremental sync. Both checks compare a count against the configured threshold, raised to
 * fifteen percent of the rebuild state's total when that is larger. A non-positive threshold turns
 * them off. TryHandleBackgroundRebuildAsync runs before any rows are claimed; with AutoRebuild off
 * it records a manual rebuild request instead.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Domain;
using LinqToDB;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class QueueProcessor : IQueueProcessor
{
    private async Task<bool> TryStartMassChangeRebuildAsync(QueueRunResult result, int productCount)
    {
        var threshold = _elasticSearchSettings.MassChangeRebuildThreshold;
        // The settings are checked first, so the rebuild state is only read for a batch large
        // enough to matter.
        if (threshold <= 0 || productCount <= threshold || !_elasticSearchSettings.AutoRebuild)
            return false;

        try
        {
            var rebuildState = await _rebuildService.GetStateAsync();
            var currentRebuildTotal = rebuildState?.Total ?? 0;
            // Example: threshold 1,000 and a rebuild total of 20,000 give max(1,000, 3,000) =
            // 3,000, so 2,500 changed products stay incremental.
            var effectiveLimit = Math.Max(threshold, FifteenPercentOf(currentRebuildTotal));

            if (productCount <= effectiveLimit)
                return false;

            // Rebuild already running — skip
            if (IsRebuildActive(rebuildState))
            {
                await LogErrorAsync(
                    $"Queue run detected {productCount} changes > threshold {effectiveLimit}; rebuild already in progress (finished={rebuildState.FinishedOnUtc:o}). Skipping.");
                return false;
            }

            // A false result from StartAsync leaves the run on incremental sync.
            var started = await _rebuildService.StartAsync("Mass change detected during queue run; automatic rebuild started.");
            if (!started)
                return false;

            result.RebuildStarted = true;

            await LogErrorAsync($"Queue run detected {productCount} changes > threshold {effectiveLimit}; auto-starting rebuild.");

            return true;
        }
        catch (Exception ex)
        {
            // A failure in this check is logged and treated as no mass change, so the sync carries
            // on.
            await LogErrorAsync("Mass-change detection failed; proceeding with incremental sync.", "Mass-change detection", ex);
            return false;
        }
    }

    private async Task<int> UpdateDocStateAsync(int productId, string hash, DateTime nowUtc)
    {
        // Returns the number of rows changed, which is 0 when the product has no doc-state row. No
        // row is inserted here.
        return await GetFreshTable(_docStateRepository)
            .Where(state => state.ProductId == productId)
            .Set(state => state.DocHash, hash)
            .Set(state => state.IndexedOnUtc, nowUtc)
            .UpdateAsync();
    }

    /// <summary>
    /// Checks total pending vs threshold BEFORE claiming items, so a mass change
    /// spanning multiple edits across runs isn't masked by batch limits.
    /// </summary>
    private async Task<bool> TryHandleBackgroundRebuildAsync(QueueRunResult result)
    {
        var limit = _elasticSearchSettings.MassChangeRebuildThreshold;

        if (limit <= 0)
        {
            await ClearManualRebuildRequestAsync();
            return false;
        }

        var pending = (int)QueueItemStatus.Pending;
        // Counts every Pending row, including ones not yet due or claimed elsewhere, so changes
        // piling up over several runs are seen in total.
        var pendingCount = await _queueItemRepository.Table
            .CountAsync(row => row.Status == pending);

        if (pendingCount <= limit)
        {
            // Below the limit any earlier manual rebuild request is cleared, so it does not
            // outlive the backlog that caused it.
            await ClearManualRebuildRequestAsync();
            return false;
        }

        var rebuildState = await _rebuildService.GetStateAsync();
        var effectiveLimit = Math.Max(limit, FifteenPercentOf(rebuildState?.Total ?? 0));

        if (pendingCount <= effectiveLimit)
        {
            await ClearManualRebuildRequestAsync();
            return false;
        }

        if (!_elasticSearchSettings.AutoRebuild)
        {
            // Without AutoRebuild the counts are recorded as a request and queue processing
            // continues as usual.
            await RequestManualRebuildAsync(pendingCount, effectiveLimit);
            return false;
        }

        if (IsRebuildActive(rebuildState))
        {
            await LogErrorAsync(
                $"{pendingCount} pending changes > threshold {effectiveLimit}; rebuild already running (finished={rebuildState.FinishedOnUtc:o}). Skipping.");
            return false;
        }

        var started = await _rebuildService.StartAsync("Mass change detected in pending queue; automatic rebuild started.");

        if (!started)
            return false;

        result.RebuildStarted = true;
        result.Message = $"{pendingCount} pending items > threshold {effectiveLimit} — auto-starting rebuild";

        await LogErrorAsync(result.Message);

        // Returning true makes ProcessAsync skip claiming rows for this run.
        return true;
    }

    /// <summary>Fifteen percent of the count, rounded up; zero for non-positive counts.</summary>
    private static int FifteenPercentOf(int count)
    {
        if (count <= 0)
        {
            return 0;
        }

        // Decimal arithmetic keeps the product exact: 7 gives 1.05, rounded up to 2.
        return (int)Math.Ceiling(count * 0.15m);
    }

    /// <summary>True when the rebuild finished within the last 30 minutes.</summary>
    private static bool FinishedRecently(RebuildState? state)
    {
        return state?.FinishedOnUtc is { } finishedOnUtc &&
               finishedOnUtc > DateTime.UtcNow.AddMinutes(-30d);
    }

    private static string? Truncate(string? text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
        {
            return text;
        }

        // Keeps the first maxLength characters. Null, empty or short text is returned unchanged.
        return text[..maxLength];
    }
}
