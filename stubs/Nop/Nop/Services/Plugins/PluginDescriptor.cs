// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Services.Plugins;

/// <summary>What the store knows of an installed plug-in, read from its plugin.json.</summary>
public class PluginDescriptor
{
    public string SystemName { get; set; }

    public string FriendlyName { get; set; }

    public string Version { get; set; }
}
