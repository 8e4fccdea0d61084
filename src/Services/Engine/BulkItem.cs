using MelveVo.Plugin.Search.Elastic.Indexing;

namespace MelveVo.Plugin.Search.Elastic.Services.Engine;

/// <summary>
/// One document of a bulk request: its id and its JSON (the partial document of an enrichment update).
/// </summary>
public class BulkItem
{
    public int Id { get; private set; }

    public string Json { get; private set; }

    public static BulkItem Create(int id, string json) => new() { Id = id, Json = json };
}

/// <summary>
/// A document the engine did not write; <see cref="Reason"/> holds the engine's error type when it gave one.
/// </summary>
public class BulkFailure
{
    public int Id { get; set; }

    public int Status { get; set; }

    public string Reason { get; set; }
}

public class BulkResult
{
    public IList<int> Updated { get; } = new List<int>();

    public IList<BulkFailure> Failed { get; } = new List<BulkFailure>();

    /// <summary>The engine refused the bulk request itself, so later items were not sent.</summary>
    public bool Aborted { get; set; }

    public string FirstError { get; set; }
}

public static class EngineClientBulkExtensions
{
    /// <summary>
    /// Sends the items to the target alias through <see cref="BatchOperation.SendBulkAsync"/>: as partial
    /// updates of existing documents when <paramref name="enrichmentOnly"/>, else as whole documents.
    /// </summary>
    public static async Task<BulkResult> BulkAsync(this IEngineClient engineClient, string target, bool enrichmentOnly,
        IList<BulkItem> items, CancellationToken cancellationToken = default)
    {
        var entries = items
            .Select(item => enrichmentOnly
                ? BatchOperation.BatchEntry.CreateUpdate(item.Id, "{\"doc\":" + item.Json + "}")
                : BatchOperation.BatchEntry.CreateIndex(item.Id, item.Json, 0L))
            .ToList();

        var sent = await BatchOperation.SendBulkAsync(engineClient, target, true, entries, cancellationToken);

        var result = new BulkResult { Aborted = sent.UnsupportedOperation, FirstError = sent.RequestError };

        foreach (var id in sent.Indexed)
            result.Updated.Add(id);

        foreach (var failure in sent.Failed)
            result.Failed.Add(new BulkFailure { Id = failure.Identifier, Status = failure.Status, Reason = failure.Type ?? failure.Reason });

        return result;
    }
}
