namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// Key/value store for the plug-in's persistent sync state.
/// </summary>
public interface IElasticStateStore
{
    const string ValueTrue = "true";

    const string ValueFalse = "false";

    Task<string> GetAsync(string key);

    Task SetAsync(string key, string value);

    Task<DateTime?> GetDateAsync(string key);

    Task SetDateAsync(string key, DateTime valueUtc);

    Task RemoveAsync(string key);
}
