/*
 * Holds the rebuild's timing constants and a process-wide start lock, and decides whether a
 * rebuild is running. A held task lock answers yes at once. Otherwise, including when the lock
 * check fails, the stored state decides through IsFreshRunningState, and an error while reading it
 * counts as not running.
 */
using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class RebuildService : IRebuildService
{

    #region Fields

    private static readonly TimeSpan RebuildLockExpiration = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan RebuildLockHeartbeatInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan StartConfirmationTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RunningStateFreshness = TimeSpan.FromMinutes(2);

    private static readonly SemaphoreSlim StartLock = new(1, 1);

    #endregion

    #region Properties

    public async Task<bool> IsRunningAsync()
    {
        if (await IsRebuildTaskRunningAsync() == true)
            return true;

        try
        {
            var (state, lastSeenOnUtc) = await ReadStateAsync();
            return IsFreshRunningState(state, lastSeenOnUtc);
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync("IsRunningAsync failed: " + ex.Message);
            return false;
        }
    }

    #endregion

    #region Embedded classes

    private sealed class RebuildAlreadyFailedException(string message) : Exception(message) { }

    #endregion

}
