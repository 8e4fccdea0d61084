using System.Globalization;

namespace MelveVo.Plugin.Search.Elastic.Services.Query;

/// <summary>
/// Canonical facet identifiers shared between the query (what is selected),
/// the response (counts), and the URI state.
/// </summary>
public static class FacetKeys
{
    public const string Categories = "fc";
    public const string Brands = "fb";
    public const string Vendors = "fv";
    public const string Specs = "fs";

    public static string SpecGroup(int index) => "s" + index.ToString(CultureInfo.InvariantCulture);
    public const string Price = "fp";
    public const string Rating = "fr";
    public const string InStock = "fi";
    public const string OnSale = "fo";
    public const string New = "fn";
}
