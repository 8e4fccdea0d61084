// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Services.Plugins;

namespace Nop.Services.Catalog;

/// <summary>A plug-in that answers the catalogue's keyword searches.</summary>
public interface ISearchProvider : IPlugin
{
    Task<List<int>> SearchProductsAsync(string keywords, bool isLocalized);
}
