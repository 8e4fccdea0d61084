namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// State store keys of the sync services.
/// </summary>
public static class ElasticStateKeys
{
    /// <summary>The serving index the stored doc-state belongs to.</summary>
    public const string ServingIndexKey = ElasticDefaults.StateDocStateIndex;
}
