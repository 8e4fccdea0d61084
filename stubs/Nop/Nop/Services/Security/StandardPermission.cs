// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Services.Security;

/// <summary>System names of the store's permissions.</summary>
public static class StandardPermission
{
    public static class Configuration
    {
        public const string MANAGE_SETTINGS = "Configuration.ManageSettings";
    }
}
