// Stand-in for the store's widget service: the view components that active widget plug-ins render in a zone.
using Nop.Core.Domain.Cms;
using Nop.Services.Cms;

namespace Host;

public class StoreWidgets
{
    private readonly IEnumerable<IWidgetPlugin> _plugins;
    private readonly WidgetSettings _widgetSettings;

    public StoreWidgets(IEnumerable<IWidgetPlugin> plugins, WidgetSettings widgetSettings)
    {
        _plugins = plugins;
        _widgetSettings = widgetSettings;
    }

    public async Task<IList<Type>> GetViewComponentsAsync(string widgetZone)
    {
        var components = new List<Type>();
        // Matches names case-sensitively, with no customer or store check, unlike nopCommerce's
        // widget manager.
        foreach (var plugin in _plugins.Where(p => _widgetSettings.ActiveWidgetSystemNames.Contains(p.PluginDescriptor.SystemName)))
        {
            if ((await plugin.GetWidgetZonesAsync()).Contains(widgetZone, StringComparer.InvariantCultureIgnoreCase))
                components.Add(plugin.GetWidgetViewComponent(widgetZone));
        }

        return components;
    }
}
