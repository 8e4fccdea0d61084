// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Web.Framework.Models;

namespace Nop.Web.Models.Catalog;

/// <summary>One product of a product list.</summary>
public record ProductOverviewModel : BaseNopModel
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string Sku { get; set; }
}
