namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// The task that builds a new index generation (the rebuild).
/// </summary>
public static class GenerationTaskSchedule
{
    /// <summary>The lock held while a rebuild runs.</summary>
    public const string SystemName = ElasticDefaults.RebuildLockKey;
}
