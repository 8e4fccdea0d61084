/*
 * Runs one batch of claimed queue rows through a sync pass. Full-kind rows first try to start a
 * rebuild. If it starts, those rows are deleted, all claims are released and the run ends.
 * Otherwise product rows are expanded to product ids and synced, then the other dependent rows are
 * resolved and synced unless the run aborted or must wait. Outcomes collect in the shared
 * SyncContext, which FinalizeQueueRowsAsync reads to delete, back off or defer rows before the
 * summary and warnings are written.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class QueueProcessor : IQueueProcessor
{
    private async Task ProcessRowsAsync(IList<ElasticQueueItem> rows, SyncContext context, QueueRunResult result, CancellationToken cancellationToken)
    {
        var rebuildRows = rows.Where(row => row.Kind == (int)QueueItemKind.Full).ToList();
        if (rebuildRows.Any())
        {
            if (await _rebuildService.StartAsync(""))
            {
                // Only the Full rows are deleted here. The other rows stay queued with their
                // claims cleared, so a later run can claim them again.
                await DeleteProcessedRowsAsync(context, rebuildRows.Select(row => row.Id).ToList());
                await ReleaseClaimsAsync(context);
                result.RebuildStarted = true;
                result.Message = "";
                await LogDebugInfoAsync(result.Message);
                return;
            }

            // If the rebuild does not start, each Full row is failed with FromRunError false.
            // Finalization then backs it off instead of deleting it, and it appears in the
            // row-failure warning.
            foreach (var row in rebuildRows)
                context.RowFailures[row.Id] = new RowFailure("", false);
        }

        var dependentRows = rows.Where(row => row.Kind != (int)QueueItemKind.Full && row.Kind != (int)QueueItemKind.Product).ToList();
        // Stays null when there are no dependent rows, which is fine because
        // ProcessDependentRowsAsync only runs when dependentRows is non-empty.
        var fingerprintsByRow = dependentRows.Any() ? await LoadFingerprintsAsync(dependentRows) : null;

        var productRows = rows.Where(row => row.Kind == (int)QueueItemKind.Product).ToList();
        // This also stores the expansion in context.ProductsByRow. SyncProductsAsync reads that
        // map to trace product failures back to rows, so this call must come first.
        var productIdsByRow = await ResolveProductIdsAsync(productRows, context, cancellationToken);
        // Ids are merged across rows and sorted. For example, {7,3} and {3,5} give [3,5,7]. The
        // same set is later passed to the dependent step so that these products are not synced a
        // second time.
        var productIds = productIdsByRow.Values.SelectMany(ids => ids).Distinct().OrderBy(id => id).ToList();
        if (productIds.Any())
            await SyncProductsAsync(productIds, context, result, cancellationToken);

        if (dependentRows.Any())
        {
            if (context.AbortReason != null)
            {
                foreach (var row in dependentRows)
                    context.RowFailures[row.Id] = new RowFailure(context.AbortReason, true);
            }
            else if (ShouldDeferDependentRows(context))
            {
                // Deferred rows are neither deleted nor failed in finalization. Only their claims
                // are released, and they count toward PendingCount.
                context.DeferredRowIds.UnionWith(dependentRows.Select(row => row.Id));
            }
            else
            {
                await ProcessDependentRowsAsync(dependentRows, fingerprintsByRow, productIds.ToHashSet(), context, result, cancellationToken);
            }
        }

        var failures = context.RowFailures.Where(failure => !context.DeferredRowIds.Contains(failure.Key)).ToList();
        // Documents skipped because their stored hash matched are counted into Skipped here. The
        // product summary subtracts them again to show both counts.
        result.Skipped += context.AlreadySyncedCount;
        result.Failed = failures.Count;

        var failedForGoodCount = await FinalizeQueueRowsAsync(rows, productIdsByRow, context);

        var message = new StringBuilder($"{rows.Count}");
        if (productRows.Any())
        {
            message.Append($"{productRows.Count}{productIds.Count}{result.Indexed}{result.Deleted}{result.Skipped - context.AlreadySyncedCount}{context.AlreadySyncedCount}{result.Failed}");
        }

        if (dependentRows.Any())
        {
            message.Append($"{context.DependentProcessedCount}{dependentRows.Count}{context.DependentResolvedCount}{context.DependentUnresolvedCount}");
            if (context.DriftedIds.Count > 0)
                message.Append($"{context.DriftedIds.Count}{context.DriftRecheckCount}");
        }

        // PendingCount is only set inside FinalizeQueueRowsAsync, so the message must be built
        // after finalization.
        if (context.PendingCount > 0)
            message.Append($"{context.PendingCount}{context.PendingReason}");

        result.Message = message.ToString();

        if (context.PendingReason != null)
            await LogDebugInfoAsync(string.Concat("", context.PendingReason));

        // Run errors are reported once through AbortReason below. This warning therefore covers
        // only per-row failures and shows the first as a sample.
        var rowFailures = failures.Where(failure => !failure.Value.FromRunError).ToList();
        if (rowFailures.Any())
        {
            var first = rowFailures.First();
            await LogWarningAsync("", $"{rowFailures.Count}{first.Key}{first.Value.Message}", null);
        }

        if (context.AbortReason != null)
            await LogWarningAsync("", string.Concat("", context.AbortReason), null);

        if (failedForGoodCount > 0)
            await LogWarningAsync("", $"{failedForGoodCount}{MaxAttempts}", null);
    }
}
