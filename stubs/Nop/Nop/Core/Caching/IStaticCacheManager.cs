// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Caching;

public interface IStaticCacheManager
{
    /// <summary>Gets the cached value, or caches and returns what <paramref name="acquire"/> gives.</summary>
    Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);

    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);

    Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);

    /// <summary>A copy of the key, its text formatted with the parameters, for the default cache.</summary>
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
}
