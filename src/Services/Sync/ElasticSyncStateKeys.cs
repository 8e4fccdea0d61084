namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// State keys written when a change reaches the engine only through a rebuild.
/// </summary>
public static class ElasticSyncStateKeys
{
    /// <summary>The rebuild-required flag; its value is the reason shown to the admin.</summary>
    public const string SyncSignal = ElasticDefaults.StateRebuildRequired;
}
