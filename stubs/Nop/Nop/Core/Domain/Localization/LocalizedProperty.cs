// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Localization;

/// <summary>One property of one entity translated into one language.</summary>
public class LocalizedProperty : BaseEntity
{
    public int EntityId { get; set; }

    public int LanguageId { get; set; }

    public string LocaleKeyGroup { get; set; }

    public string LocaleKey { get; set; }

    public string LocaleValue { get; set; }
}
