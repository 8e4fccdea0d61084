// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Services.Plugins;

namespace Nop.Services.Cms;

/// <summary>A plug-in that renders view components in the storefront's widget zones.</summary>
public interface IWidgetPlugin : IPlugin
{
    bool HideInWidgetList { get; }

    Task<IList<string>> GetWidgetZonesAsync();

    Type GetWidgetViewComponent(string widgetZone);
}
