// Stand-in for nopCommerce: written from how the plug-in calls it. The static cache, kept in the memory of the running program.
using System.Collections.Concurrent;
using System.Globalization;

namespace Nop.Core.Caching;

public class MemoryStaticCacheManager : IStaticCacheManager
{
    private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc)> _entries = new();

    private static string Format(string key, object[] parameters)
        => parameters == null || parameters.Length == 0 ? key : string.Format(CultureInfo.InvariantCulture, key, parameters);

    public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
    {
        if (_entries.TryGetValue(key.Key, out var entry) && entry.ExpiresUtc > DateTime.UtcNow && entry.Value is T value)
            return value;

        value = await acquire();
        if (key.CacheTime > 0)
            _entries[key.Key] = (value, DateTime.UtcNow.AddMinutes(key.CacheTime));
        return value;
    }

    public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        _entries.TryRemove(Format(cacheKey.Key, cacheKeyParameters), out _);
        return Task.CompletedTask;
    }

    public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
    {
        prefix = Format(prefix, prefixParameters);
        foreach (var key in _entries.Keys.Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            _entries.TryRemove(key, out _);
        return Task.CompletedTask;
    }

    /// <summary>
    /// This stub copies the key's own CacheTime and formats parameters as given, whereas
    /// nopCommerce applies the configured default cache time and first turns entity parameters into
    /// their Id.
    /// </summary>
    public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
        => new(Format(cacheKey.Key, cacheKeyParameters)) { CacheTime = cacheKey.CacheTime };
}
