// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Caching;

namespace Nop.Services.Configuration;

public static class NopSettingsDefaults
{
    /// <summary>The cache entry holding every stored setting.</summary>
    public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.settings.all");
}
