using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Engine;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class QueueProcessor : IQueueProcessor
{
    private static string BuildBulkPayload(string alias, IEnumerable<int> productIds, long? ifSeqNo, bool includeRefresh)
    {
        var indexBody = new JsonArray();
        foreach (var id in productIds)
        {
            indexBody.Add((JsonNode)id);
        }

        var body = new JsonObject
        {
            ["size"] = 1000,
            ["_source"] = false,
            ["seq_no_primary_term"] = false
        };
        body["query"] = new JsonObject
        {
            [""] = new JsonObject
            {
                [""] = new JsonArray(new JsonObject { ["terms"] = new JsonObject { [alias] = indexBody } })
            }
        };
        body[""] = new JsonArray(new JsonObject { [""] = new JsonObject { [""] = "" } });

        if (includeRefresh)
        {
            body["_source"] = new JsonArray((JsonNode)alias);
        }
        if (ifSeqNo.HasValue)
        {
            body["if_seq_no"] = new JsonArray(JsonValue.Create(ifSeqNo.Value));
        }

        return body.ToJsonString();
    }

    /// <summary>
    /// Collects the integer ids held by a JSON array, or by a single element.
    /// </summary>
    private static IList<int> ParseExistingIdsJsonArray(JsonElement arrayElement)
    {
        var ids = new List<int>();
        if (arrayElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arrayElement.EnumerateArray())
            {
                AddIdIfValid(item, ids);
            }
        }
        else
        {
            AddIdIfValid(arrayElement, ids);
        }

        return ids;
    }

    /// <summary>
    /// Parses a Search API response and returns (productId, per-hit values) pairs.
    /// </summary>
    /// <param name="json">The response JSON.</param>
    /// <param name="seqNumsPath">Field name under <c>fields</c> carrying the per-hit value array.</param>
    private static IList<(int, IList<int>)> ParseSearchResponseWithSeqNos(string? json, string seqNumsPath, out long? primaryTerm)
    {
        primaryTerm = null;
        var results = new List<(int, IList<int>)>();
        if (string.IsNullOrWhiteSpace(json))
        {
            return results;
        }

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("hits", out var outerHits) ||
            outerHits.ValueKind != JsonValueKind.Object || !outerHits.TryGetProperty("hits", out var innerHits) ||
            innerHits.ValueKind != JsonValueKind.Array)
        {
            return results;
        }

        foreach (var hit in innerHits.EnumerateArray())
        {
            if (hit.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            if (hit.TryGetProperty("productId", out var productIdValue) &&
                productIdValue.ValueKind == JsonValueKind.String &&
                int.TryParse(productIdValue.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var productId))
            {
                IList<int> seqNums;
                if (!hit.TryGetProperty("fields", out var fields) ||
                    fields.ValueKind != JsonValueKind.Object ||
                    !fields.TryGetProperty(seqNumsPath, out var sq))
                {
                    seqNums = new List<int>();
                }
                else
                {
                    seqNums = ParseExistingIdsJsonArray(sq);
                }

                results.Add((productId, seqNums));
            }

            if (hit.TryGetProperty("_primary_term", out var ptArray) &&
                ptArray.ValueKind == JsonValueKind.Array &&
                ptArray.GetArrayLength() > 0 &&
                ptArray[0].ValueKind == JsonValueKind.Number &&
                ptArray[0].TryGetInt64(out var pt))
            {
                primaryTerm = pt;
            }
        }

        return results;
    }

    /// <summary>Pulls a string property out of a JSON object, or null if absent / non-object.</summary>
    private static string? GetJsonStringProperty(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    /// <summary>
    /// Describes an error block in one line: a string as it is, an object by its type and reason
    /// plus its nested cause, anything else as raw JSON.
    /// </summary>
    private static string? ErrorBlockDescription(JsonElement error)
    {
        if (error.ValueKind == JsonValueKind.String)
        {
            return error.GetString();
        }
        if (error.ValueKind != JsonValueKind.Object)
        {
            return error.GetRawText();
        }

        var type = GetJsonStringProperty(error, "");
        var reason = GetJsonStringProperty(error, "");
        var description = string.IsNullOrEmpty(type) ? reason : string.IsNullOrEmpty(reason) ? type : type + "" + reason;
        if (error.TryGetProperty("", out var cause) && cause.ValueKind == JsonValueKind.Object)
        {
            description = description + "" + ErrorBlockDescription(cause) + "";
        }

        if (!string.IsNullOrEmpty(description))
        {
            return description;
        }

        return error.GetRawText();
    }

    /// <summary>
    /// Flattens an engine response into a single-line summary: transport failures, the error
    /// block of a JSON body, or the truncated raw body when it isn't JSON.
    /// </summary>
    private static string Summarize(EngineResponse? r)
    {
        if (r is null)
        {
            return "null response";
        }

        if (r.IsTransportError || r.StatusCode == 0)
        {
            return "transport: " + r.Error;
        }

        var detail = r.Error;
        if (string.IsNullOrEmpty(detail) && !string.IsNullOrWhiteSpace(r.Body))
        {
            // Try to pull the error block out of the JSON body; fall back to a truncated raw dump.
            try
            {
                using var doc = JsonDocument.Parse(r.Body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("error", out var err))
                {
                    detail = ErrorBlockDescription(err);
                }
            }
            catch (JsonException)
            {
                detail = Truncate(r.Body, 300);
            }
        }

        return $"HTTP {r.StatusCode}: {detail}";
    }

    /// <summary>
    /// True for statuses that indicate the whole batch was rejected: transport failure (0),
    /// 401, 403, 404, 408, 429, or any server-side error. Other client errors are not counted.
    /// </summary>
    private static bool IsSystemic(int statusCode)
    {
        return statusCode switch
        {
            0 => true,
            401 or 403 or 404 or 408 or 429 => true,
            >= 500 => true,
            _ => false
        };
    }

    /// <summary>
    /// True when the item outcome counts as success: a non-error 2xx, or a 404 on a delete.
    /// </summary>
    private static bool WasSatisfied(BulkOperation op, BulkItemOutcome outcome)
    {
        if (outcome.WasError)
        {
            return false;
        }
        if (outcome.StatusCode >= 200 && outcome.StatusCode < 300)
        {
            return true;
        }
        // Idempotent-delete: server says "no such doc" — the row is gone, which is what
        // this op was trying to achieve.
        return op.IsDelete && outcome.StatusCode == 404;
    }

    /// <summary>
    /// True when this per-item outcome is a version conflict (409 with the conflict error type).
    /// </summary>
    private static bool IsVersionConflict(BulkItemOutcome outcome)
    {
        return outcome.StatusCode == 409 &&
               string.Equals(outcome.ErrorType, "version_conflict_engine_exception", StringComparison.Ordinal);
    }

    /// <summary>
    /// Parses a bulk response into per-document outcomes keyed by document id.
    /// Throws <see cref="JsonException"/> on an empty body.
    /// </summary>
    private static Dictionary<string, BulkItemOutcome> ParseBulkItemOutcomes(string json)
    {
        var result = new Dictionary<string, BulkItemOutcome>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new JsonException("checkpoint kind must be non-empty");
        }

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("checkpoints", out var checkpoints) ||
            checkpoints.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (var cp in checkpoints.EnumerateArray())
        {
            if (cp.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            foreach (var operation in cp.EnumerateObject())
            {
                var entry = operation.Value;
                var id = GetJsonStringProperty(entry, "id");
                if (string.IsNullOrEmpty(id))
                {
                    break;
                }

                var item = new BulkItemOutcome();
                if (entry.TryGetProperty("status", out var statusNode) &&
                    statusNode.ValueKind == JsonValueKind.Number &&
                    statusNode.TryGetInt32(out var status))
                {
                    item.StatusCode = status;
                }
                if (entry.TryGetProperty("error", out var errNode))
                {
                    item.WasError = true;
                    item.ErrorBody = ErrorBlockDescription(errNode);
                    item.ErrorType = GetJsonStringProperty(errNode, "type");
                }

                result[id] = item;
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// True once the tick has run past its time budget; records the stop reason on first detection.
    /// </summary>
    private static bool TickBudgetExhausted(TickContext context)
    {
        if (context.StopReason == null && context.Stopwatch.Elapsed >= avu)
        {
            context.StopReason = $"{avu.TotalMinutes}";
        }

        return context.StopReason != null;
    }

    /// <summary>Fifteen percent of the count, rounded up; zero for non-positive counts.</summary>
    private static int FifteenPercentOf(int count)
    {
        if (count <= 0)
        {
            return 0;
        }

        return (int)Math.Ceiling(count * 0.15m);
    }

    /// <summary>True when the value is neither blank nor one of the placeholder values.</summary>
    private static bool HasMeaningfulValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        return trimmed != "" && !trimmed.Equals("", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when the rebuild finished within the last 30 minutes.</summary>
    private static bool FinishedRecently(RebuildState? state)
    {
        return state?.FinishedOnUtc is { } finishedOnUtc &&
               finishedOnUtc > DateTime.UtcNow.AddMinutes(-30d);
    }

    /// <summary>
    /// Resolves why a queue row is blocked: its own block first, then the first non-transient
    /// block of one of its products, else the first transient one. Null when nothing blocks it.
    /// </summary>
    private static RowBlock? ResolveRowBlock(ElasticQueueItem row, Dictionary<int, HashSet<int>> productsByRow, TickContext context)
    {
        if (context.BlockedRows.TryGetValue(row.Id, out var rowBlock))
        {
            return rowBlock;
        }

        if (!productsByRow.TryGetValue(row.Id, out var productIds))
        {
            return null;
        }

        RowBlock? firstTransient = null;
        foreach (var productId in productIds)
        {
            if (!context.BlockedProducts.TryGetValue(productId, out var productBlock))
            {
                continue;
            }

            var block = new RowBlock($"{productId}{productBlock.Reason}", productBlock.IsTransient);
            if (!productBlock.IsTransient)
            {
                return block;
            }

            firstTransient ??= block;
        }

        return firstTransient;
    }

    /// <summary>True when the row, or any of its products, is deferred for this tick.</summary>
    private static bool IsRowDeferred(ElasticQueueItem row, Dictionary<int, HashSet<int>> productsByRow, TickContext context)
    {
        if (context.DeferredRowIds.Contains(row.Id))
        {
            return true;
        }

        return context.DeferredProductIds.Count > 0 &&
               productsByRow.TryGetValue(row.Id, out var productIds) &&
               productIds.Overlaps(context.DeferredProductIds);
    }

    /// <summary>
    /// Claims the notification slot for the key unless one was claimed within the cooldown window.
    /// </summary>
    private static bool TryAcquireNotificationSlot(string key)
    {
        var now = DateTime.UtcNow;
        while (true)
        {
            if (avx.TryGetValue(key, out var lastSentUtc))
            {
                if (now - lastSentUtc < avw)
                {
                    return false;
                }

                if (avx.TryUpdate(key, now, lastSentUtc))
                {
                    return true;
                }

                continue;
            }

            if (avx.TryAdd(key, now))
            {
                return true;
            }
        }
    }

    private static string? Truncate(string? text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
        {
            return text;
        }

        return text[..maxLength];
    }
}
