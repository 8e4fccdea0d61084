// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Configuration;

/// <summary>Marks a settings class whose public properties are stored one setting each.</summary>
public interface ISettings
{
}
