using System.Globalization;
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Engine;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class QueueProcessor : IQueueProcessor
{
    public async Task RebuildFingerprintsAsync(IEnumerable<FingerprintEntry> fingerprints, string? rebuildFromIndex)
    {
        var nowUtc = DateTime.UtcNow;
        var updates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var deletes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in fingerprints.Where(item => item is not null))
        {
            if (item.Fingerprint is null)
            {
                if (item.FullKey is not null)
                    deletes.Add(item.Key);
                continue;
            }

            var desired = string.IsNullOrEmpty(rebuildFromIndex)
                ? item.Fingerprint
                : item.Fingerprint + ":" + rebuildFromIndex;

            if (!string.Equals(desired, item.FullKey, StringComparison.Ordinal))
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

                if (!inserted)
                    foreach (var state in rows)
                        await _settingService.SetAsync(state.Key, state.Value);
            }
        }
        catch (Exception ex)
        {
            await LogErrorAsync("MelveVo.Plugin.Search.Elastic.Services.Sync.QueueProcessor.RebuildFingerprintsAsync.LogMessage", "Rebuild fingerprints", ex);
        }
    }

    private async Task<IList<QueueItem>> ProcessItemsAsync(
        string alias,
        IList<QueueItem> items,
        ProcessContext context,
        CancellationToken cancellationToken)
    {
        const long MaxChunkBytes = 5 * 1024 * 1024;

        var publishedItems = new List<QueueItem>();
        var body = new StringBuilder();
        var chunkItems = new List<QueueItem>();
        var chunkBytes = 0L;

        foreach (var item in items)
        {
            if (context.SoftThrottleMessage is not null)
            {
                context.Markers[item.Id] = new QueueMarker(context.SoftThrottleMessage, true);
                continue;
            }

            var line = BuildBulkLine(alias, item);
            var bytes = Encoding.UTF8.GetByteCount(line);

            if (chunkItems.Any() && chunkBytes + bytes > MaxChunkBytes)
            {
                publishedItems.AddRange(await FlushBulkAsync(alias, body.ToString(), chunkItems, context, cancellationToken));

                body.Clear();
                chunkItems = new List<QueueItem>();
                chunkBytes = 0L;

                if (context.SoftThrottleMessage is not null)
                {
                    context.Markers[item.Id] = new QueueMarker(context.SoftThrottleMessage, true);
                    continue;
                }
            }

            body.Append(line);
            chunkItems.Add(item);
            chunkBytes += bytes;
        }

        if (chunkItems.Any())
            publishedItems.AddRange(await FlushBulkAsync(alias, body.ToString(), chunkItems, context, cancellationToken));

        return publishedItems;
    }

    private async Task<IList<QueueItem>> FlushBulkAsync(
        string alias,
        string body,
        IList<QueueItem> items,
        ProcessContext context,
        CancellationToken cancellationToken)
    {
        var publishedItems = new List<QueueItem>();

        var request = EngineRequest.Post(
            BuildBulkPath(alias),
            body,
            EngineRequestKind.Bulk,
            ElasticDefaults.ContentTypeNdJson);
        var response = await _engineClient.SendAsync(request, cancellationToken);

        if (response is null || !response.IsSuccess)
        {
            var note = FormatHttpError(response);
            var transient = response is null || response.IsTransportError || IsTransientStatus(response.StatusCode);

            foreach (var item in items)
                context.Markers[item.Id] = new QueueMarker(note, transient);

            if (transient)
                context.SoftThrottleMessage ??= note;

            return publishedItems;
        }

        Dictionary<string, BulkItemResponse> responses;
        try
        {
            responses = ParseItems(response.Body);
        }
        catch (JsonException ex)
        {
            var note = "Invalid bulk response: " + ex.Message;
            foreach (var item in items)
                context.Markers[item.Id] = new QueueMarker(note, true);

            context.SoftThrottleMessage ??= note;
            return publishedItems;
        }

        foreach (var item in items)
        {
            if (!responses.TryGetValue(item.Id.ToString(CultureInfo.InvariantCulture), out var bulkItem))
            {
                context.Markers[item.Id] = new QueueMarker("Missing bulk item response", true);
            }
            else if (IsSuccessfulResult(item, bulkItem))
            {
                publishedItems.Add(item);
            }
            else if (IsIgnorableResult(bulkItem))
            {
                context.IgnoredCount++;
            }
            else
            {
                context.Markers[item.Id] = new QueueMarker(
                    bulkItem.Reason ?? $"HTTP {bulkItem.Status}",
                    IsTransientStatus(bulkItem.Status));
            }
        }

        return publishedItems;
    }
}
