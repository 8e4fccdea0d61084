// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Stores;

namespace Nop.Services.Catalog;

public class CategoryService : ICategoryService
{
    private readonly IRepository<Category> _categoryRepository;
    private readonly IStoreMappingService _storeMappingService;

    public CategoryService(IRepository<Category> categoryRepository, IStoreMappingService storeMappingService)
    {
        _categoryRepository = categoryRepository;
        _storeMappingService = storeMappingService;
    }

    /// <summary>
    /// Unlike nopCommerce, this stub caches nothing and, when showHidden is false, applies no
    /// access-control filter for the current customer.
    /// </summary>
    public async Task<IList<int>> GetChildCategoryIdsAsync(int parentCategoryId, int storeId = 0, bool showHidden = false)
    {
        var categories = _categoryRepository.Table.Where(c => !c.Deleted && (showHidden || c.Published));
        if (!showHidden)
            categories = await _storeMappingService.ApplyStoreMapping(categories, storeId);

        var childrenByParent = (await categories.Select(c => new { c.Id, c.ParentCategoryId }).ToListAsync())
            .ToLookup(c => c.ParentCategoryId, c => c.Id);
        var result = new List<int>();
        var pending = new Queue<int>(childrenByParent[parentCategoryId]);
        while (pending.Count > 0)
        {
            var id = pending.Dequeue();
            if (result.Contains(id))
                continue;

            result.Add(id);
            foreach (var childId in childrenByParent[id])
                pending.Enqueue(childId);
        }

        return result;
    }
}
