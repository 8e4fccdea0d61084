// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Localization;

public class Language : BaseEntity
{
    public string Name { get; set; }

    public string LanguageCulture { get; set; }

    public string UniqueSeoCode { get; set; }

    public bool Published { get; set; }

    public int DisplayOrder { get; set; }
}
