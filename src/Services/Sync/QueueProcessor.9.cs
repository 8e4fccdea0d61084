using MelveVo.Plugin.Search.Elastic.Domain;
using Nop.Services.Logging;
using System.Globalization;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync
{
    public partial class QueueProcessor : IQueueProcessor
    {
        #region Methods

        /// <summary>
        /// Mark a full reindex as running
        /// </summary>
        /// <param name="pendingCount">Pending count</param>
        /// <param name="threshold">Threshold</param>
        /// <returns>Task</returns>
        private async Task MarkReindexRunningAsync(int pendingCount, int threshold)
        {
            var now = DateTime.UtcNow;
            var nowTicks = now.Ticks;
            var lastTicks = Interlocked.Read(ref _lastReindexMarkTicks);
            if (nowTicks >= lastTicks && nowTicks - lastTicks < ReindexMarkInterval.Ticks)
                return;
            if (Interlocked.CompareExchange(ref _lastReindexMarkTicks, nowTicks, lastTicks) != lastTicks)
                return;

            try
            {
                // Only an idle or already running state is (re)written.
                var state = await _staticCacheManager.GetAsync(SyncState.ReindexStateCacheKey);
                if (HasValue(state) && !state.Trim().StartsWith(SyncState.ReindexRunning, StringComparison.Ordinal))
                    return;

                await _staticCacheManager.SetAsync(SyncState.ReindexStateCacheKey, $"{SyncState.ReindexRunning}{SyncState.Separator}{pendingCount.ToString(CultureInfo.InvariantCulture)}{SyncState.Separator}{DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)}");
                await LogStateAsync($"{pendingCount} pending changes reached the threshold of {threshold}; reindex marked running.");
                await _logger.InformationAsync($"{PluginLog.SystemName}: pending {pendingCount}, threshold {threshold}. " + "Full reindex scheduled.", null, null);
            }
            catch (Exception ex)
            {
                await LogErrorAsync(nameof(MarkReindexRunningAsync), "Can't mark reindex running", ex);
            }
        }

        private async Task CollectEntityIdsAsync(IEnumerable<int> productIds)
        {
            try
            {
                await _indexService.ForgetAsync(productIds);
            }
            catch (Exception ex)
            {
                await LogErrorAsync(nameof(CollectEntityIdsAsync), "Can't reset entity ids to update", ex);
            }
        }

        private async Task<Dictionary<int, FingerprintEntry>> ProcessJsonAsync(IList<ElasticQueueItem> rows)
        {
            try
            {
                var fingerprints = new Dictionary<int, FingerprintEntry>();
                foreach (var group in rows.Where(row => row.EntityId > 0).GroupBy(row => row.Kind))
                {
                    var indexName = GetIndexName(group.Key);
                    if (indexName == null)
                        continue;

                    var hashes = await GetSourceHashesAsync(group.Key, group.Select(row => row.EntityId).Distinct().ToList());
                    var children = await GetChildHashesAsync(indexName, hashes.Where(pair => pair.Value != null).Select(pair => pair.Key).ToList());

                    foreach (var row in group)
                    {
                        hashes.TryGetValue(row.EntityId, out var hash);
                        fingerprints[row.Id] = new FingerprintEntry
                        {
                            DocumentId = string.Concat("doc-", indexName, "-", FormatEntityId(row.EntityId)),
                            Fingerprint = hash == null ? null : ComputeFingerprint(indexName, hash, children[row.EntityId])
                        };
                    }
                }

                if (fingerprints.Count == 0)
                    return fingerprints;

                var existing = await RetrieveFingerprintsAsync(fingerprints.Values.Select(fingerprint => fingerprint.DocumentId).Distinct().ToList());

                foreach (var item in fingerprints.Values)
                    item.IndexedFingerprint = existing.TryGetValue(item.DocumentId, out var current) ? current : null;

                return fingerprints;
            }
            catch (Exception ex)
            {
                await LogErrorAsync(nameof(ProcessJsonAsync), "Can't compute fingerprints", ex);
                return null;
            }
        }

        #endregion
    }
}
