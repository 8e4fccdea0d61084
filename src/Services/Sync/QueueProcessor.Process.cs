/*
 * Runs one pass over the index queue and defines the per-run state the other QueueProcessor parts
 * share. ProcessAsync first checks the preconditions and lets the mass-change check start a
 * rebuild instead of the pass. It then confirms the serving index and doc-state, claims due rows
 * under a fresh token and hands them to ProcessRowsAsync. Cancellation releases the claims. Any
 * other error first records a retryable failure on every claimed row, then releases the claims.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Search.Elastic.Data;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using Nop.Core.Caching;
using Nop.Core.Domain.Configuration;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class QueueProcessor : IQueueProcessor
{
    #region Fields

    private const decimal MaxMemoryFraction = 0.15M;
    private static readonly TimeSpan InFlightTimeout = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan DegradedProbeInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan DegradedLogInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Static, so one dictionary is shared by every instance; the concurrent type tolerates access
    /// from several threads.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> ResultPolicyLogTimes = new();
    #endregion

    #region Methods

    public virtual async Task<QueueRunResult> ProcessAsync(CancellationToken cancellationToken = default)
    {
        var result = new QueueRunResult();
        var timer = Stopwatch.StartNew();
        SyncContext context = null!;
        IList<ElasticQueueItem> rows = null!;

        try
        {
            // Returns before the claim step leave the last-run timestamp unchanged. It is written
            // only after a claim attempt or a started rebuild.
            var disabledMessage = await CheckPreconditionsAsync();
            if (disabledMessage != null)
            {
                result.Message = disabledMessage;
                return result;
            }

            // When the mass-change check starts a rebuild, no rows are claimed and pending rows
            // stay queued.
            if (!await TryHandleBackgroundRebuildAsync(result))
            {
                var servingIndex = (await _indexManager.GetServingIndexNameAsync())?.Trim();
                if (string.IsNullOrEmpty(servingIndex))
                {
                    result.Message = "Serving index is missing.";
                    return result;
                }

                // Besides IsRunningAsync, any task holding the rebuild lock also blocks queue
                // work.
                if (await _locker.IsTaskRunningAsync(ElasticDefaults.RebuildLockKey))
                {
                    result.Message = "Elastic synchronization task is running; queue processing skipped.";
                    return result;
                }

                // EnsureAsync aligns the doc-state with the serving index before the mismatch
                // check. A mismatch stops the run before claiming, so no rows are marked failed.
                await _docStateGuard.EnsureAsync(servingIndex);
                var docStateMismatch = await GetDocStateMismatchAsync(servingIndex);
                if (docStateMismatch != null)
                {
                    result.Message = "Elastic document identity check is degraded: " + docStateMismatch;
                    await LogDebugInfoAsync(result.Message);
                    return result;
                }

                // One timestamp serves as claim time and as the cut-off that later deletes and
                // failure updates use to spare rows enqueued afterwards.
                var now = DateTime.UtcNow;
                // A new GUID in 32-hex-digit form gives each run its own token. StaleBefore equals
                // the reclaim boundary ClaimAsync uses.
                context = new SyncContext
                {
                    ClaimToken = Guid.NewGuid().ToString("N"),
                    NowUtc = now,
                    StaleBefore = now.AddMinutes(-ElasticDefaults.QueueReclaimMinutes),
                    Timer = timer,
                    ServingIndex = servingIndex
                };

                rows = await ClaimAsync(context);
                result.Claimed = rows.Count;
                if (!rows.Any())
                    result.Message = "No Elastic queue items are ready.";
                else
                    await ProcessRowsAsync(rows, context, result, cancellationToken);
            }

            // Failing to store the timestamp only logs a warning and leaves the result as it is.
            try
            {
                await _elasticStateStore.SetDateAsync(ElasticDefaults.StateLastQueueRunUtc, DateTime.UtcNow);
            }
            catch (Exception exception)
            {
                await LogWarningAsync("QueueProcessor.LastRun", "Could not update the Elastic queue processor timestamp.", exception);
            }

            // Runs that claimed nothing and started no rebuild are not logged, so idle polling
            // stays out of the debug log.
            if (result.Claimed > 0 || result.RebuildStarted)
                await LogDebugInfoAsync(result.Message + " Elapsed ms: " + timer.ElapsedMilliseconds + ".");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation through this call's token lands here; other
            // OperationCanceledExceptions go to the general handler. These rows are released
            // without passing through FlushFailedOutcomesAsync.
            result.Message = "Elastic queue processing was canceled; claimed rows were released.";
            if (context != null)
            {
                try
                {
                    await ReleaseClaimsAsync(context);
                }
                catch (Exception exception)
                {
                    await LogWarningAsync("QueueProcessor.ReleaseOnCancel", $"Could not release {rows?.Count} canceled Elastic queue claims.", exception);
                }
            }
        }
        catch (Exception exception)
        {
            result.Message = "Elastic queue processing failed: " + exception.Message;
            // Rows are touched only when a claim happened. Each gets a non-permanent failure, so
            // it returns to Pending with backoff until MaxAttempts is reached.
            if (context != null && rows != null && rows.Any())
            {
                try
                {
                    var failure = new ElasticFailure(result.Message, false);
                    await FlushFailedOutcomesAsync(rows.Select(row => (row, failure)).ToList(), context);
                    await ReleaseClaimsAsync(context);
                }
                catch (Exception cleanupException)
                {
                    await LogWarningAsync("QueueProcessor.ReleaseOnFailure", $"Could not record the failure of {rows.Count} Elastic queue rows or release their claims.", cleanupException);
                }
            }

            await LogErrorAsync("QueueProcessor", result.Message, exception);
        }

        return result;
    }

    /// <summary>
    /// Adds an ID given as a JSON integer within Int32 range or as a string holding an invariant
    /// integer. For example, 42 and "42" are added, while 4.5 and "abc" are ignored.
    /// </summary>
    private static void AddOperationId(JsonElement item, ref HashSet<int> ids)
    {
        if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var id))
        {
            ids.Add(id);
            return;
        }

        if (item.ValueKind == JsonValueKind.String
            && int.TryParse(item.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
            ids.Add(id);
    }

    #endregion

    #region Nested classes

    /// <summary>
    /// Per-run state created in ProcessAsync and passed to each step. ClaimToken and NowUtc
    /// together decide which queue rows later updates and deletes may touch.
    /// </summary>
    private class SyncContext
    {
        public string ClaimToken { get; set; }
        public DateTime NowUtc { get; set; }
        public DateTime StaleBefore { get; set; }
        public Stopwatch Timer { get; set; }
        public string ServingIndex { get; set; }
        public IList<int> ProductIds { get; set; } = new List<int>();
        public IList<int> CategoryIds { get; set; } = new List<int>();
        public Dictionary<int, ElasticFailure> ProductFailures { get; } = new();
        public Dictionary<int, ElasticFailure> CategoryFailures { get; } = new();
        public HashSet<int> ReindexProductIds { get; } = new();
        public HashSet<int> ReindexCategoryIds { get; } = new();
        public int BatchesProducts { get; set; }
        public string LastProductsAttempt { get; set; }
        public string LastCategoryMessage { get; set; }
        public int CategoryResponseLimit { get; set; }
        public int CategoryRetriesAfterRejection { get; set; }
        public int ProductResponseLimit { get; set; }
        public int ProductRetriesAfterRejection { get; set; }
        public HashSet<int> ExactCategoryDocumentIds { get; } = new();
        public int ExactCategoryRequests { get; set; }
        public int ExactCategoryMismatches { get; set; }
        /// <summary>
        /// Every row ClaimAsync selected as a candidate, whether or not it was then claimed.
        /// </summary>
        public IList<int> CandidateIds { get; set; }
        /// <summary>
        /// Set by ClaimAsync to the rows actually claimed; TouchClaimAsync refreshes exactly these.
        /// </summary>
        public IList<int> ClaimedQueueItemIds { get; set; } = new List<int>();
        public Dictionary<int, HashSet<int>> ProductsByRow { get; set; } = new();
        public Dictionary<int, ElasticFailure> RowFailures { get; } = new();
        public HashSet<int> DeferredRowIds { get; } = new();
        public string AbortReason { get; set; }
        public int AlreadySyncedCount { get; set; }
        public int DependentProcessedCount { get; set; }
        public int DependentResolvedCount { get; set; }
        public int DependentUnresolvedCount { get; set; }
        public HashSet<int> DriftedIds { get; } = new();
        public int DriftRecheckCount { get; set; }
        public int PendingCount { get; set; }
        public string PendingReason { get; set; }
    }

    private class ResultEntry
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string Message { get; set; }
    }

    private class ElasticFailure
    {
        public ElasticFailure(string message, bool isPermanent)
        {
            Message = message;
            IsPermanent = isPermanent;
        }

        public string Message { get; }
        /// <summary>
        /// A permanent failure makes FlushFailedOutcomesAsync mark the row Failed at once instead
        /// of retrying.
        /// </summary>
        public bool IsPermanent { get; }
        public bool FromRunError { get; init; }
    }

    private class BulkOperation
    {
        public int Id { get; set; }
        public bool Success { get; set; }
        public string ErrorType { get; set; }
        public string Reason { get; set; }
        public long Status { get; set; }
    }

    private class TaskStatus
    {
        public int Total { get; set; }
        public bool Completed { get; set; }
        public string Error { get; set; }
        public string ErrorReason { get; set; }
    }
    #endregion
}
