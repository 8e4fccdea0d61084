using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Services.Sorting;

/// <summary>
/// The sort options each listing page offers, its default sort, and their labels.
/// </summary>
public interface ISortCatalog
{
    /// <summary>Sort ids offered on the page type that the executor can serve.</summary>
    Task<IList<int>> GetAvailableSortIdsAsync(ListingPageType pageType, ListingExecutor executor);

    /// <summary>The page type's default sort id.</summary>
    Task<int> GetDefaultSortIdAsync(ListingPageType pageType);

    /// <summary>The requested sort id when offered, else the default.</summary>
    Task<int> ResolveSortIdAsync(ListingPageType pageType, int? requestedSortId, ListingExecutor executor);

    /// <summary>The label shown for the sort id on the page type.</summary>
    Task<string> GetLabelAsync(int sortId, ListingPageType pageType);
}
