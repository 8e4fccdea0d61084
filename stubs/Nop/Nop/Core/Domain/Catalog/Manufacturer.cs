// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.Localization;

namespace Nop.Core.Domain.Catalog;

public class Manufacturer : BaseEntity, ILocalizedEntity
{
    public string Name { get; set; }

    public bool Published { get; set; }

    public bool Deleted { get; set; }

    public int DisplayOrder { get; set; }
}
