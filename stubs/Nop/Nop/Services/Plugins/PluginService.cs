// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.Customers;

namespace Nop.Services.Plugins;

/// <summary>The plug-ins the host has installed: the descriptors it registers as services.</summary>
public class PluginService(IEnumerable<PluginDescriptor> installedPlugins) : IPluginService
{
    public Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
        LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly, Customer customer = null, int storeId = 0, string group = null)
        where TPlugin : class, IPlugin
    {
        return Task.FromResult(installedPlugins.FirstOrDefault(descriptor =>
            string.Equals(descriptor.SystemName, systemName, StringComparison.InvariantCultureIgnoreCase)));
    }
}
