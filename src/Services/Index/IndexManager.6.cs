using System.Text.Json;
using MelveVo.Plugin.Search.Elastic.Models;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using EngineResponse = MelveVo.Plugin.Search.Elastic.Services.Engine.EngineResponse;

namespace MelveVo.Plugin.Search.Elastic.Services.Index;

/// <summary>
/// Implements index lifecycle operations using provider-neutral engine responses.
/// </summary>
public partial class IndexManager : IIndexManager
{
    /// <summary>
    /// Publishes an event and a warning when a message is provided.
    /// </summary>
    /// <param name="reason">Failure reason.</param>
    /// <param name="warning">Optional warning text.</param>
    /// <param name="detail">Optional detail text.</param>
    /// <param name="logInterval">Minimum time between warning events.</param>
    /// <returns>Failure message text.</returns>
    public async Task<string> ReportFailureAsync(string reason, string? warning, string? detail, TimeSpan logInterval)
    {
        if (dsl.showDebugInfo)
            await dsm.LogMessageAsync(d.a("", 60779)
                + reason
                + d.a("", 58694)
                + (warning ?? detail));

        if (!string.IsNullOrEmpty(warning))
            await ba(d.a("", 59220)
                + reason, logInterval, d.a("", 63134)
                + warning, null, false);

        return ar(false, reason, null, null);
    }

    /// <summary>
    /// Reads index metadata and native name.
    /// </summary>
    /// <param name="target">Index route.</param>
    /// <param name="kind">Request kind.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Metadata, name and response when metadata was decoded.</returns>
    private async Task<(IndexMeta? Meta, string? IndexName, EngineResponse Response)> GetIndexMetaAsync(string target, EngineRequestKind kind, CancellationToken cancellationToken)
    {
        var response = await p(EngineRequest.Get(target
            + d.a("", 59926), kind), cancellationToken);

        if (!response.IsSuccess)
            return (null, null, response);

        var (meta, value) = ai(response.Body);
        return (meta, value, response);
    }

    /// <summary>
    /// Tests an index with optional retries.
    /// </summary>
    /// <param name="indexName">Provider index name.</param>
    /// <param name="withRetries">Whether retry policy is used.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Whether the route is present, the index version and the response detail.</returns>
    private async Task<(bool Exists, string? Version, EngineResponse Response)> CheckIndexExistsAsync(string indexName, bool withRetries, CancellationToken cancellationToken)
    {
        var request = EngineRequest.Get(indexName + d.a("", 61488), EngineRequestKind.Admin);

        var response = withRetries
            ? await t(request, cancellationToken)
            : await p(request, cancellationToken);
        if (!response.IsSuccess)
            return (false, null, response);

        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(response.Body)
                ? d.a("", 59246)
                : response.Body);

            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return (false, null, response);

            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.Object)
                    continue;

                if (property.Value.TryGetProperty(d.a("", 63362), out var settings)
                    && settings.ValueKind == JsonValueKind.Object
                    && settings.TryGetProperty(d.a("", 62906), out var index)
                    && index.ValueKind == JsonValueKind.Object
                    && index.TryGetProperty(d.a("", 57563), out var version))
                    return (true, version.ValueKind == JsonValueKind.String ? version.GetString() : version.GetRawText(), response);
            }

            return (true, null, response);
        }
        catch (JsonException)
        {
            return (false, null, response);
        }
    }

    /// <summary>
    /// Raises a warning with a defensive Nop logging boundary.
    /// </summary>
    /// <param name="message">Message content.</param>
    /// <returns>Asynchronous warning work.</returns>
    private async Task LogWarningAsync(string message)
    {
        try
        {
            await dss.WarningAsync(message, null, null);
        }
        catch
        {
            // Logging failures are ignored.
        }

        if (dsl.showDebugInfo)
            await dsm.LogMessageAsync(message);
    }

    /// <summary>
    /// Stores the resolved index name.
    /// </summary>
    /// <param name="indexName">Provider index name.</param>
    private async Task SaveIndexNameAsync(string indexName)
    {
        if (string.IsNullOrEmpty(indexName))
            return;

        try
        {
            await dsn.SetAsync(d.a("", 63416), indexName);
            return;
        }
        catch (Exception exception)
        {
            await bb(d.a("", 60353)
                + indexName
                + d.a("", 63522), null, exception);
        }
    }
}
