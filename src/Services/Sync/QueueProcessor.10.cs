using MelveVo.Plugin.Search.Elastic.Domain;
using LinqToDB;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class QueueProcessor : IQueueProcessor
{
    private async Task<string?> CheckPreconditionsAsync()
    {
        if (!_elasticSettings.Enabled)
            return "Admin.MelveVo.Search.Elastic.Sync.Disabled";

        if (!_elasticOptions.IsConfigured)
            return "Admin.MelveVo.Search.Elastic.Sync.NotConfigured";

        if (await _syncState.IsRunningAsync())
            return "Admin.MelveVo.Search.Elastic.Sync.FullReindexRunning";

        if (!await _indexManager.IsServingAsync())
            return "Admin.MelveVo.Search.Elastic.Sync.NotServing";

        return null;
    }

    private async Task TouchClaimAsync(SyncContext context)
    {
        var token = context.Token;
        var claimedOnUtc = DateTime.UtcNow;

        try
        {
            foreach (var chunk in context.QueueIds.Chunk(500))
            {
                await GetTable(_queueRepository)
                    .Where(x => chunk.Contains(x.Id) && x.ClaimToken == token)
                    .Set(x => x.ClaimedOnUtc, (DateTime?)claimedOnUtc)
                    .UpdateAsync();
            }
        }
        catch (Exception ex)
        {
            await LogErrorAsync("QueueProcessor", "Failed to refresh the queue claim", ex);
        }
    }
}
