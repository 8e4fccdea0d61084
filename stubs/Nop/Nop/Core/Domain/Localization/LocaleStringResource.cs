// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Localization;

/// <summary>One text of the store's interface in one language.</summary>
public class LocaleStringResource : BaseEntity
{
    public int LanguageId { get; set; }

    public string ResourceName { get; set; }

    public string ResourceValue { get; set; }
}
