// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Services.Plugins;

public enum LoadPluginsMode
{
    InstalledOnly
}
