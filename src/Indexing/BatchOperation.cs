using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Services.Engine;

namespace MelveVo.Plugin.Search.Elastic.Indexing;

internal static class BatchOperation
{
    #region Constants

    // Elasticsearch error type raised by the bulk API when the target document does not exist.
    public const string DocumentMissingExceptionType = "document_missing_exception";

    // Elasticsearch error type raised by the bulk API when an external-gte versioned write loses
    // a race against a higher version already stored for the document.
    public const string VersionConflictEngineExceptionType = "version_conflict_engine_exception";

    // Bulk external-version-type value meaning write only when the supplied version is greater
    // than or equal to the stored one; set on every versioned index or delete action line we build.
    private const string VersionTypeExternalGte = "external_gte";

    // Server-side `filter_path` narrowing the Bulk API response to only the status-bearing items/errors
    // portion of the body, cutting the bytes pulled off the wire and into the plugin's JSON parser.
    private const string BulkResponseFilterPath = "errors,items.*._id,items.*.status,items.*.error.type,items.*.error.reason";

    private const string BulkNdjsonMediaType = "application/x-ndjson";

    // Soft per-chunk body ceiling: a chunk is flushed once its frames would exceed this
    // many bytes, so no single POST body grows unbounded while still amortising per-call overhead.
    private const int MaxChunkBodyBytes = 5 * 1024 * 1024;

    // Retry attempts, with exponential backoff, for throttled (429/503) or otherwise retryable failures.
    private const int MaxRetryAttempts = 3;

    // Caps the per-error `reason` recorded on each BulkOperationError and the request-level
    // error message on BulkOperationResult. Generous enough to preserve useful diagnostics
    // (a typical reason fits well under it, e.g. `failed to parse field [Published_From] of type [date]`)
    // while keeping a pathological response from ballooning memory on a hot push.
    private const int MaxRecordedErrorReasonLength = 300;

    #endregion

    #region Utilities

    // Caps a string at the given maximum length.
    private static string Truncate(string value, int maximumLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maximumLength)
            return value;

        return value.Substring(0, maximumLength);
    }

    // Replaces embedded CR/LF with spaces so the value stays on a single NDJSON line.
    private static string ToSingleLine(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        return (value.IndexOf('\n') >= 0 || value.IndexOf('\r') >= 0)
            ? value.Replace('\r', ' ').Replace('\n', ' ')
            : value;
    }

    private static string BuildActionLine(BatchEntry entry)
    {
        var documentId = entry.Identifier.ToString(CultureInfo.InvariantCulture);
        var target = new JsonObject { ["_id"] = documentId };

        var actionName = entry.Action switch
        {
            BatchAction.Delete => "delete",
            BatchAction.Update => "update",
            _ => "index"
        };

        if (entry.Action == BatchAction.Update)
            target["retry_on_conflict"] = 3;

        if (entry.Action != BatchAction.Update && entry.Version > 0L)
        {
            target["version"] = entry.Version;
            target["version_type"] = VersionTypeExternalGte;
        }

        var line = new JsonObject { [actionName] = target }.ToJsonString();
        return entry.Action == BatchAction.Delete ? line + "\n" : line + "\n" + ToSingleLine(entry.Content) + "\n";
    }

    private static bool IsRetryable(int httpStatusCode)
        => httpStatusCode == 0 // transport-level failure (no HTTP response at all)
            || httpStatusCode == 429 // Too Many Requests
            || httpStatusCode == 502 // Bad Gateway
            || httpStatusCode == 503 // Service Unavailable
            || httpStatusCode == 504; // Gateway Timeout

    private static bool IsRetryableFailure(int status)
        => status == 429 || status == 502 || status == 503 || status == 504;

    private static bool IsIgnorableConflict(BatchEntry entry, BulkOperationError failure)
        => entry.Action != BatchAction.Update
            && failure.Status == 409
            && string.Equals(failure.Type, VersionConflictEngineExceptionType, StringComparison.Ordinal);

    private static TimeSpan BackoffFor(int attempt)
        => TimeSpan.FromSeconds(Math.Pow(3.0, attempt));

    private static string DescribeEngineFailure(EngineResponse response)
        => Truncate(
            string.IsNullOrEmpty(response.Error) ? "Engine returned HttpStatusCode " + response.StatusCode.ToString(CultureInfo.InvariantCulture) : response.Error,
            MaxRecordedErrorReasonLength);

    private static void FailWholeChunk(IEnumerable<(BatchEntry Entry, string Frame)> chunk, BulkOperationResult result, int status, string reason)
    {
        foreach (var (entry, _) in chunk)
            result.Failed.Add(new BulkOperationError
            {
                Identifier = entry.Identifier,
                Status = status,
                Reason = reason
            });

        if (result.RequestError == null)
            result.RequestError = reason;
    }

    private static string ReadStringProperty(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(propertyName, out var propertyElement)
            || propertyElement.ValueKind != JsonValueKind.String)
            return null;

        return propertyElement.GetString();
    }

    private static bool TryParseBulkResponse(string body, out Dictionary<int, BulkOperationError> failures)
    {
        failures = new Dictionary<int, BulkOperationError>();

        if (string.IsNullOrWhiteSpace(body))
            return false;

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("errors", out var errorsElement))
                return false;

            // Fast path: the whole batch succeeded, no per-item inspection needed.
            if (errorsElement.ValueKind != JsonValueKind.True)
                return true;

            if (!root.TryGetProperty("items", out var itemsElement) || itemsElement.ValueKind != JsonValueKind.Array)
                return false;

            foreach (var item in itemsElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;

                // Every bulk response item is wrapped under its action name (`index`, `update` or `delete`).
                foreach (var actionResult in item.EnumerateObject())
                {
                    var element = actionResult.Value;
                    if (element.ValueKind != JsonValueKind.Object)
                        continue;

                    var idValue = ReadStringProperty(element, "_id");
                    if (!int.TryParse(idValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var identifier))
                        continue;

                    var status = 0;
                    if (element.TryGetProperty("status", out var statusElement) && statusElement.ValueKind == JsonValueKind.Number && statusElement.TryGetInt32(out var statusValue))
                        status = statusValue;

                    if (status >= 200 && status < 300)
                        continue;

                    // Considered idempotent on a delete: the document the caller asked to remove
                    // is already absent, which is the desired end state and must not be treated
                    // as a failure.
                    if (status == 404 && actionResult.NameEquals("delete"))
                        continue;

                    string errorType = null;
                    string errorReason = null;

                    if (element.TryGetProperty("error", out var errorElement))
                    {
                        if (errorElement.ValueKind == JsonValueKind.Object)
                        {
                            errorType = ReadStringProperty(errorElement, "type");
                            errorReason = ReadStringProperty(errorElement, "reason");
                        }
                        else if (errorElement.ValueKind == JsonValueKind.String)
                        {
                            errorReason = errorElement.GetString();
                        }
                    }

                    var summaryText = string.IsNullOrEmpty(errorType)
                        ? errorReason
                        : errorType + ": " + errorReason;

                    failures[identifier] = new BulkOperationError
                    {
                        Identifier = identifier,
                        Status = status,
                        Type = errorType,
                        Reason = Truncate(string.IsNullOrEmpty(summaryText) ? "HttpStatusCode " + status.ToString(CultureInfo.InvariantCulture) : summaryText, MaxRecordedErrorReasonLength)
                    };
                }
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static async Task PostChunkWithRetryAsync(IEngineClient engineClient, string path, IList<(BatchEntry Entry, string Frame)> chunk, BulkOperationResult result, CancellationToken cancellationToken)
    {
        if (result.UnsupportedOperation)
        {
            FailWholeChunk(chunk, result, 0, "engine does not support bulk operations");
            return;
        }

        var workItems = chunk;
        var attempt = 0;

        while (true)
        {
            var body = string.Concat(workItems.Select(item => item.Frame));
            var response = await engineClient.SendAsync(EngineRequest.Post(path, body, EngineRequestKind.Bulk, BulkNdjsonMediaType), cancellationToken);

            if (!response.IsSuccess)
            {
                if (attempt < MaxRetryAttempts && IsRetryable(response.StatusCode))
                {
                    await Task.Delay(BackoffFor(attempt), cancellationToken);
                    attempt++;
                    continue;
                }

                result.UnsupportedOperation = true;
                FailWholeChunk(workItems, result, response.StatusCode, DescribeEngineFailure(response));
                return;
            }

            if (!TryParseBulkResponse(response.Body, out var failures))
            {
                result.UnsupportedOperation = true;
                FailWholeChunk(workItems, result, response.StatusCode, "unrecognised bulk response");
                return;
            }

            var retryable = new List<(BatchEntry Entry, string Frame)>();

            foreach (var item in workItems)
            {
                if (!failures.TryGetValue(item.Entry.Identifier, out var failure))
                {
                    result.Indexed.Add(item.Entry.Identifier);
                }
                else if (IsIgnorableConflict(item.Entry, failure))
                {
                    result.Ignored.Add(item.Entry.Identifier);
                }
                else if (attempt < MaxRetryAttempts && IsRetryableFailure(failure.Status))
                {
                    retryable.Add(item);
                }
                else
                {
                    result.Failed.Add(failure);
                    if (result.RequestError == null)
                        result.RequestError = failure.Reason;
                }
            }

            if (retryable.Count == 0)
                return;

            workItems = retryable;
            await Task.Delay(BackoffFor(attempt), cancellationToken);
            attempt++;
        }
    }

    #endregion

    #region Methods

    public static async Task<BulkOperationResult> SendBulkAsync(IEngineClient engineClient, string target, bool requireAlias, IList<BatchEntry> items, CancellationToken cancellationToken)
    {
        var result = new BulkOperationResult();
        if (items == null || items.Count == 0)
            return result;

        var path = target + "/_bulk?" + (requireAlias ? "require_alias=true&" : string.Empty) + "filter_path=" + BulkResponseFilterPath;
        var chunk = new List<(BatchEntry Entry, string Frame)>();
        var chunkBytes = 0;

        foreach (var entry in items)
        {
            var frame = BuildActionLine(entry);
            var frameBytes = Encoding.UTF8.GetByteCount(frame);

            if (chunk.Count > 0 && (chunk.Count >= ElasticDefaults.BulkBatchSize || chunkBytes + frameBytes > MaxChunkBodyBytes))
            {
                await PostChunkWithRetryAsync(engineClient, path, chunk, result, cancellationToken);
                chunk = new List<(BatchEntry Entry, string Frame)>();
                chunkBytes = 0;
            }

            chunk.Add((entry, frame));
            chunkBytes += frameBytes;
        }

        if (chunk.Count > 0)
            await PostChunkWithRetryAsync(engineClient, path, chunk, result, cancellationToken);

        return result;
    }

    #endregion

    #region Models

    /// <summary>
    /// Kind of bulk action written for a batch entry.
    /// </summary>
    public enum BatchAction
    {
        Index = 0,
        Delete = 10,
        Update = 20
    }

    #endregion

    #region Nested Types

    public sealed class BatchEntry
    {
        public BatchAction Action { get; private set; }

        public int Identifier { get; private set; }

        public string Content { get; private set; }

        public long Version { get; private set; }

        public static BatchEntry CreateIndex(int identifier, string content, long version)
        {
            return new BatchEntry { Action = BatchAction.Index, Identifier = identifier, Content = content, Version = version };
        }

        public static BatchEntry CreateDelete(int identifier, long version)
        {
            return new BatchEntry { Action = BatchAction.Delete, Identifier = identifier, Version = version };
        }

        public static BatchEntry CreateUpdate(int identifier, string content)
        {
            return new BatchEntry { Action = BatchAction.Update, Identifier = identifier, Content = content };
        }
    }

    public sealed class BulkOperationError
    {
        public int Identifier { get; set; }

        public int Status { get; set; }

        public string Type { get; set; }

        public string Reason { get; set; }
    }

    public sealed class BulkOperationResult
    {
        public IList<int> Indexed { get; } = new List<int>();

        public IList<int> Ignored { get; } = new List<int>();

        public IList<BulkOperationError> Failed { get; } = new List<BulkOperationError>();

        public bool UnsupportedOperation { get; set; }

        public string RequestError { get; set; }
    }

    #endregion
}
