// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Localization;

/// <summary>An entity whose properties can be translated.</summary>
public interface ILocalizedEntity
{
}
