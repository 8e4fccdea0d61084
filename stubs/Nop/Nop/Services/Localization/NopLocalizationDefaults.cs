// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Services.Localization;

public static class NopLocalizationDefaults
{
    /// <summary>Prefix of the resources that name enum values.</summary>
    public static string EnumLocaleStringResourcesPrefix => "Enums.";
}
