// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;

namespace Nop.Core.Domain.Catalog;

/// <summary>
/// This stub holds only some of the nopCommerce category's columns; the real entity also has a
/// description, meta fields, a picture and paging settings.
/// </summary>
public class Category : BaseEntity, ILocalizedEntity, IAclSupported, IStoreMappingSupported
{
    public string Name { get; set; }

    public int ParentCategoryId { get; set; }

    public bool SubjectToAcl { get; set; }

    public bool LimitedToStores { get; set; }

    public bool Published { get; set; }

    public bool Deleted { get; set; }

    public int DisplayOrder { get; set; }
}
