// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Services.Catalog;

public interface ICategoryService
{
    /// <summary>The ids of every published descendant of the category shown in the store.</summary>
    Task<IList<int>> GetChildCategoryIdsAsync(int parentCategoryId, int storeId = 0, bool showHidden = false);
}
