/*
 * Holds the plugin's compile-time constants. These cover system and locale names, index naming and
 * size limits, scheduled-task names, types and intervals, lock keys, stored state keys, queue and
 * zero-result limits, widget zones, and route and cache names. Intervals are written in the unit
 * their names carry.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Search.Elastic
{
    public static class ElasticDefaults
    {
        public const string SystemName = "MelveVo.ElasticSearch";

        /// <summary>
        /// Both locale prefixes end with a dot, so appending a name gives a dotted key. For
        /// example, LocalePrefix + "Notice.Relaxed" gives "MelveVo.Search.Elastic.Notice.Relaxed".
        /// </summary>
        public const string AdminLocalePrefix = "Admin.MelveVo.Search.Elastic.";

        public const string LocalePrefix = "MelveVo.Search.Elastic.";

        public const int MappingVersion = 2;

        public const string DefaultIndexPrefix = "nop";

        public const string AliasSuffix = "-products";

        public const int DefaultMaxResultWindow = 10000;

        /// <summary>
        /// Five times DefaultMaxResultWindow.
        /// </summary>
        public const int MaxResultWindowCap = 50000;

        public const int BulkBatchSize = 500;

        public const string ProcessQueueTaskName = "MelveVo Elastic: process index queue";

        /// <summary>
        /// An assembly-qualified type name in "Type, Assembly" form. Because it is a plain string,
        /// renaming the class, namespace or assembly does not update it.
        /// </summary>
        public const string ProcessQueueTaskType = "MelveVo.Plugin.Search.Elastic.Services.ScheduleTasks.ProcessIndexQueueTask, MelveVo.Plugin.Search.Elastic";

        /// <summary>
        /// 30 seconds.
        /// </summary>
        public const int ProcessQueueTaskSeconds = 30;

        public const string RefreshStatsTaskName = "MelveVo Elastic: refresh sort statistics";

        public const string RefreshStatsTaskType = "MelveVo.Plugin.Search.Elastic.Services.ScheduleTasks.RefreshStatsTask, MelveVo.Plugin.Search.Elastic";

        /// <summary>
        /// 3600 seconds is one hour.
        /// </summary>
        public const int RefreshStatsTaskSeconds = 3600;

        public const string ReconcileTaskName = "MelveVo Elastic: reconcile index";

        public const string ReconcileTaskType = "MelveVo.Plugin.Search.Elastic.Services.ScheduleTasks.ReconcileIndexTask, MelveVo.Plugin.Search.Elastic";

        /// <summary>
        /// 86400 seconds is one day.
        /// </summary>
        public const int ReconcileTaskSeconds = 86400;

        /// <summary>
        /// The four lock keys share the "MelveVo.Elastic." start and differ only in the last
        /// segment.
        /// </summary>
        public const string QueueLockKey = "MelveVo.Elastic.Queue";

        public const string RebuildLockKey = "MelveVo.Elastic.Rebuild";

        public const string StatsLockKey = "MelveVo.Elastic.Stats";

        public const string ReconcileLockKey = "MelveVo.Elastic.Reconcile";

        /// <summary>
        /// 3 seconds.
        /// </summary>
        public const int QueueDebounceSeconds = 3;

        /// <summary>
        /// 5 minutes.
        /// </summary>
        public const int QueueReclaimMinutes = 5;

        public const int QueueClaimBatchSize = 500;

        public const int QueueMaxAttempts = 5;

        /// <summary>
        /// Keys ending in ".utc" name timestamps. The rest name flags, values and reasons.
        /// </summary>
        public const string StateWatermarkUtc = "sync.watermark.utc";

        public const string StateLastQueueRunUtc = "sync.queue.lastrun.utc";

        public const string StateLastReconcileUtc = "sync.reconcile.lastrun.utc";

        public const string StateLastStatsRunUtc = "stats.lastrun.utc";

        public const string StateStatsReady = "stats.ready";

        public const string StateRatingMean = "stats.rating.mean";

        public const string StateRebuild = "rebuild.state";

        /// <summary>Set when the index needs a rebuild; the value is the reason.</summary>
        public const string StateRebuildRequired = "rebuild.required";

        public const string StatePreviousIndex = "index.previous";

        public const string StateDocStateIndex = "docstate.index";

        public const string StateDisabledOnUtc = "sync.disabled.utc";

        public const string StateStatsPushAll = "stats.pushall";

        public const string StateAutoRebuildAttemptUtc = "rebuild.auto.attempt.utc";

        public const string StateFullPassRequested = "reconcile.fullpass.requested";
        public const string StateFullPassFailures = "reconcile.fullpass.failures";
        /// <summary>
        /// A prefix rather than a full key, ending in a dot like the other prefixes.
        /// </summary>
        public const string StateFingerprintPrefix = "fp.";

        /// <summary>
        /// 60 seconds.
        /// </summary>
        public const int StaleHintDedupSeconds = 60;

        /// <summary>
        /// 60 minutes, the same span as RefreshStatsTaskSeconds.
        /// </summary>
        public const int AutoRebuildCooldownMinutes = 60;

        public const int LargeCatalogProducts = 100000;

        public const int ZeroResultMaxRows = 5000;

        public const int ZeroResultRetentionDays = 90;

        public const int ZeroResultBufferLimit = 1000;

        public const string ListingOwnerItemKey = "MelveVo.Listing.Owner";

        public const string ListingOwnerValue = "Elastic";

        public const string DefaultFacetsWidgetZone = "left_side_column_before";

        /// <summary>Above the results of the search page: the relaxed-match notice and the "did you mean" link.</summary>
        public const string SearchNoticeWidgetZone = "productsearch_page_before_results";

        /// <summary>The search box, where the store passes its <c>SearchBoxModel</c>: SKU and price in the suggestions.</summary>
        public const string SearchBoxWidgetZone = "searchbox";

        public const string FacetsRouteName = "MelveVo.Elastic.Facets";

        /// <summary>
        /// A length in characters.
        /// </summary>
        public const int MaxQueryLength = 120;

        /// <summary>
        /// Ends with a dot, so appending a name gives a dotted cache key.
        /// </summary>
        public const string CachePrefix = "MelveVo.Elastic.";
    }
}
