// Stand-in for nopCommerce: written from how the plug-in calls it.
using System.Collections.Concurrent;

namespace Nop.Core.Configuration;

/// <summary>The application's configuration sections, by type.</summary>
public class AppSettings
{
    private readonly ConcurrentDictionary<Type, object> _configurations = new();

    public TConfig Get<TConfig>() where TConfig : class, new()
    {
        return (TConfig)_configurations.GetOrAdd(typeof(TConfig), _ => new TConfig());
    }
}
