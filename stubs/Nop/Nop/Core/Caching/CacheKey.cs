// Stand-in for nopCommerce: written from how the plug-in calls it. A cache key with its lifetime in minutes.
namespace Nop.Core.Caching;

public class CacheKey
{
    public CacheKey(string key)
    {
        Key = key;
    }

    public string Key { get; protected set; }

    /// <summary>Lifetime of the cached value, in minutes.</summary>
    public int CacheTime { get; set; } = 60;
}
