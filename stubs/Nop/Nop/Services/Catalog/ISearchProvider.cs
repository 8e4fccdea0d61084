// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Services.Catalog;

/// <summary>A plug-in that answers the catalogue's keyword searches.</summary>
public interface ISearchProvider
{
    Task<List<int>> SearchProductsAsync(string keywords, bool isLocalized);
}
