/*
 * Checks that decide whether a queue run may start, plus a refresh of the run's claims.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using LinqToDB;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class QueueProcessor : IQueueProcessor
{
    /// <summary>
    /// Returns the resource key of the first failing check, in the order enabled, configured, no
    /// rebuild running, index serving. Null means the run may proceed.
    /// </summary>
    private async Task<string?> CheckPreconditionsAsync()
    {
        if (!_elasticSearchSettings.Enabled)
            return "Admin.MelveVo.Search.Elastic.Sync.Disabled";

        if (!_engineClient.IsConfigured)
            return "Admin.MelveVo.Search.Elastic.Sync.NotConfigured";

        if (await _rebuildService.IsRunningAsync())
            return "Admin.MelveVo.Search.Elastic.Sync.FullReindexRunning";

        if (!await _indexManager.IsServingAsync())
            return "Admin.MelveVo.Search.Elastic.Sync.NotServing";

        return null;
    }

    /// <summary>
    /// Moves ClaimedOnUtc forward on the rows this run owns. This stops ClaimAsync from treating
    /// them as stale after QueueReclaimMinutes and handing them to another worker. A failure here
    /// is only logged.
    /// </summary>
    private async Task TouchClaimAsync(SyncContext context)
    {
        var token = context.ClaimToken;
        var claimedOnUtc = DateTime.UtcNow;

        try
        {
            foreach (var chunk in context.ClaimedQueueItemIds.Chunk(500))
            {
                await GetFreshTable(_queueItemRepository)
                    .Where(row => chunk.Contains(row.Id) && row.ClaimToken == token)
                    .Set(row => row.ClaimedOnUtc, claimedOnUtc)
                    .UpdateAsync();
            }
        }
        catch (Exception ex)
        {
            await LogErrorAsync("QueueProcessor", "Failed to refresh the queue claim", ex);
        }
    }
}
