/*
 * Brings stored fingerprint rows in line with the current hashes, tagging each value with the
 * index name when one is given. All wanted deletes and updates are worked out first, and the
 * method returns at once when nothing differs. The changes are then applied in chunks of 500. Any
 * failure is logged, not thrown.
 */
using System.Globalization;
using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class QueueProcessor : IQueueProcessor
{
    public async Task RebuildFingerprintsAsync(IEnumerable<Fingerprint> fingerprints, string? indexName)
    {
        var nowUtc = DateTime.UtcNow;
        // Both collections ignore case, so keys differing only in case count as one; for updates
        // the later item wins.
        var updates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var deletes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in fingerprints.Where(item => item is not null))
        {
            // A null current hash means the fingerprint should not exist. Its row is deleted only
            // when a value is stored.
            if (item.CurrentHash is null)
            {
                if (item.StoredValue is not null)
                    deletes.Add(item.Key);
                continue;
            }

            // For example, hash abc with index name idx becomes abc, then FingerprintSeparator,
            // then idx. Without an index name the bare hash is stored.
            var desired = string.IsNullOrEmpty(indexName)
                ? item.CurrentHash
                : item.CurrentHash + FingerprintSeparator + indexName;

            if (!string.Equals(desired, item.StoredValue, StringComparison.Ordinal))
                updates[item.Key] = desired;
        }

        if (updates.Count == 0 && deletes.Count == 0)
            return;

        try
        {
            const int ChunkSize = 500;

            foreach (var chunk in deletes.Chunk(ChunkSize))
                await _stateRepository.DeleteAsync(state => chunk.Contains(state.Key));

            foreach (var chunk in updates.Chunk(ChunkSize))
            {
                var keys = chunk.Select(pair => pair.Key).ToArray();
                // The existing rows for these keys are deleted first, so the bulk insert does not
                // collide with them.
                await _stateRepository.DeleteAsync(state => keys.Contains(state.Key));

                var rows = chunk.Select(pair => new ElasticState { Key = pair.Key, Value = pair.Value, UpdatedOnUtc = nowUtc }).ToList();
                var inserted = true;
                try
                {
                    await _stateRepository.InsertAsync(rows, false);
                }
                catch
                {
                    inserted = false;
                }

                // If the bulk insert throws, each row is written through the state store one at a
                // time instead.
                if (!inserted)
                    foreach (var state in rows)
                        await _elasticStateStore.SetAsync(state.Key, state.Value);
            }
        }
        catch (Exception ex)
        {
            await LogErrorAsync("MelveVo.Plugin.Search.Elastic.Services.Sync.QueueProcessor.RebuildFingerprintsAsync.LogMessage", "Rebuild fingerprints", ex);
        }
    }
}
