using MelveVo.Plugin.Search.Elastic.Indexing;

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
}
