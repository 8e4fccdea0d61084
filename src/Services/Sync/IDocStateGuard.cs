namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// Keeps the per-product doc-state in step with the serving index.
/// </summary>
public interface IDocStateGuard
{
    Task EnsureAsync(string servingIndex);

    Task ResetAsync(string indexName);

    Task ForgetAsync(IEnumerable<int> productIds);

    Task<string> GetIndexAsync();
}
