/*
 * Holds one sort option as a grid row: its id and label, plus a shown flag and a position for each
 * of search, category, manufacturer, vendor and tag listings.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Search.Elastic.Models;

public record SortOptionRowModel : BaseNopModel
{
    public int SortId { get; set; }

    public string Label { get; set; }

    public bool Search { get; set; }

    /// <summary>
    /// Nullable, so a listing can have no position set.
    /// </summary>
    public int? SearchPosition { get; set; }

    public bool Category { get; set; }

    public int? CategoryPosition { get; set; }

    public bool Manufacturer { get; set; }

    public int? ManufacturerPosition { get; set; }

    public bool AllowManufacturer { get; set; }

    public bool Vendor { get; set; }

    public int? VendorPosition { get; set; }

    public bool Tag { get; set; }

    public int? TagPosition { get; set; }
}
