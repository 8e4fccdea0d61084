namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// Names shared by every runner of the queue.
/// </summary>
public static class QueueConstants
{
    /// <summary>The lock held while the queue is processed.</summary>
    public const string LockResource = ElasticDefaults.QueueLockKey;
}
