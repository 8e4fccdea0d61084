// Stand-in for nopCommerce: written from how the plug-in calls it.
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;

namespace Nop.Web.Models.Catalog;

/// <summary>The product list of a catalog page, with its sort options and messages.</summary>
public record CatalogProductsModel : BaseNopModel
{
    public bool AllowProductSorting { get; set; }

    public IList<SelectListItem> AvailableSortOptions { get; set; } = new List<SelectListItem>();

    public int? OrderBy { get; set; }

    public IList<ProductOverviewModel> Products { get; set; } = new List<ProductOverviewModel>();

    public string WarningMessage { get; set; }

    public string NoResultMessage { get; set; }
}
