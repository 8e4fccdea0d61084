// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Catalog;

public class CatalogSettings : ISettings
{
    public bool IgnoreAcl { get; set; }

    public bool IgnoreStoreLimitations { get; set; }

    public bool IgnoreFeaturedProducts { get; set; }

    public bool IncludeFeaturedProductsInNormalLists { get; set; }

    public bool ShowProductsFromSubcategories { get; set; }

    public bool AllowProductSorting { get; set; } = true;

    public bool ShowProductReviewsPerStore { get; set; }

    /// <summary>System name of the plug-in that answers keyword searches; empty for the catalogue's own search.</summary>
    public string ActiveSearchProviderSystemName { get; set; }

    public bool UseStandardSearchWhenSearchProviderThrowsException { get; set; } = true;
}
