using MelveVo.Plugin.Search.Elastic.Indexing;
using MelveVo.Plugin.Search.Elastic.Services.Index;

namespace MelveVo.Plugin.Search.Elastic.Core;

/// <summary>
/// State keys and names used by the stats service.
/// </summary>
public static class Constants
{
    public const string StateKeyStatsReady = ElasticDefaults.StateStatsReady;

    public const string StateKeyRatingMean = ElasticDefaults.StateRatingMean;

    public const string StateKeyStatsLastRun = ElasticDefaults.StateLastStatsRunUtc;

    public const string StateKeyStatsFullPushPending = ElasticDefaults.StateStatsPushAll;

    public const string ReasonDocumentMissing = BatchOperation.DocumentMissingExceptionType;

    /// <summary>The document field the stats push updates.</summary>
    public const string TargetRating = IndexFields.Stats;
}
