// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.Customers;

namespace Nop.Services.Plugins;

/// <summary>Finds the store's plug-ins.</summary>
public interface IPluginService
{
    Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
        LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly, Customer customer = null, int storeId = 0, string group = null)
        where TPlugin : class, IPlugin;
}
