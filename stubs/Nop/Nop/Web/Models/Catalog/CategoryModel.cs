// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Web.Framework.Models;

namespace Nop.Web.Models.Catalog;

/// <summary>A catalog page's model with its product list.</summary>
public record CategoryModel : BaseNopModel
{
    public CatalogProductsModel CatalogProductsModel { get; set; } = new();
}
