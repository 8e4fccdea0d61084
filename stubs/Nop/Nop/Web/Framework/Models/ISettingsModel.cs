// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Web.Framework.Models;

/// <summary>A settings page's model, which knows the store scope it is edited for.</summary>
public interface ISettingsModel
{
    int ActiveStoreScopeConfiguration { get; set; }
}
