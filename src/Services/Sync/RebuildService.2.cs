using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class RebuildService : IRebuildService
{

    #region Fields

    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan RunningHeartbeatFreshness = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan LockIdleThreshold = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan LockMinAge = TimeSpan.FromMinutes(2);

    private static readonly SemaphoreSlim RunningLock = new(1, 1);

    #endregion

    #region Properties

    public async Task<bool> IsRunningAsync()
    {
        if (await LevelOneSignalsBusyAsync() == true)
            return true;

        try
        {
            var (state, heartbeat) = await ReadIdleSnapshotAsync();
            return IsRunning(state, heartbeat);
        }
        catch (Exception ex)
        {
            await LogErrorAsync("IsRunningAsync failed: " + ex.Message);
            return false;
        }
    }

    #endregion

    #region Embedded classes

    private sealed class RebuildAlreadyFailedException(string message) : Exception(message) { }

    #endregion

}
