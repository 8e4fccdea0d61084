/*
 * Checks the JSON sort clause list that SortBuilder.Build makes for each sort id and request flag.
 * Each expected list ends with a pid tiebreak, ascending except under sort 100. OutOfStockLast
 * puts in_stock first, or right after _score when keywords are searched. With a category, sort 0
 * orders by the nested category position filtered to the given ids; CategoryIds [3, 0] yields
 * terms [3], so 0 is left out. ExcludeFeaturedProducts adds a feat=false term. Store stats
 * restrict the nested stats to the request's StoreId.
 */
using MelveVo.Plugin.Search.Elastic.Services.Query;

namespace MelveVo.Plugin.Search.Elastic.Tests;

public class SortBuilderTests
{
    [Fact]
    public void BuildsTheSortEachRuleSays()
    {
        string Sort(EngineSearchRequest request, int sortId, bool keywords = false) =>
            SortBuilder.Build(request, sortId, keywords, 1).ToJsonString();

        Assert.Equal("""[{"name_sort_l1":{"order":"asc","mode":"min"}},{"pid":{"order":"asc"}}]""", Sort(new(), 5));
        Assert.Equal("""[{"in_stock":{"order":"desc","mode":"max"}},{"name_sort_l1":{"order":"desc","mode":"min"}},{"pid":{"order":"asc"}}]""",
            Sort(new() { OutOfStockLast = true }, 6));
        Assert.Equal("""[{"_score":{"order":"desc"}},{"in_stock":{"order":"desc","mode":"max"}},{"pid":{"order":"asc"}}]""",
            Sort(new() { OutOfStockLast = true }, 0, keywords: true));
        Assert.Equal("""[{"price":{"order":"asc","mode":"min"}},{"pid":{"order":"asc"}}]""", Sort(new() { RawPriceSort = true }, 10));
        // An unknown sort id is the default sort.
        Assert.Equal("""[{"dorder":{"order":"asc","mode":"min"}},{"pid":{"order":"asc"}}]""", Sort(new(), 77));
        Assert.Equal(
            """[{"cat_pos.pos":{"order":"asc","mode":"min","nested":{"path":"cat_pos","filter":{"bool":{"filter":[{"terms":{"cat_pos.cid":[3]}},{"term":{"cat_pos.feat":false}}]}}},"missing":"_last"}},{"name_sort_l1":{"order":"asc","mode":"min"}},{"pid":{"order":"asc"}}]""",
            Sort(new() { CategoryIds = [3, 0], ExcludeFeaturedProducts = true }, 0));
        Assert.Equal(
            """[{"stats.bs":{"order":"desc","mode":"max","nested":{"path":"stats","filter":{"term":{"stats.sid":2}}},"missing":"_last"}},{"pop":{"order":"desc","mode":"max"}},{"newest_on":{"order":"desc","mode":"max","missing":"_last"}},{"pid":{"order":"desc"}}]""",
            Sort(new() { UseStoreStats = true, StoreId = 2 }, 100));
        Assert.Equal("""[{"brand_sort_l1":{"order":"desc","mode":"min","missing":"_last"}},{"name_sort_l1":{"order":"asc","mode":"min"}},{"pid":{"order":"asc"}}]""",
            Sort(new(), 104));
    }
}
