/*
 * Runs storefront catalog listings through ListingActionFilter and the decorated IProductService
 * on SearchFixture's data, then checks which executor served each page and which sort took effect.
 * Here the engine answers search queries with HTTP 400, so searches fall back to the inner catalog
 * search and the diagnostics report the error. Category best sellers go through the SQL sort
 * executor. Tests in the same xUnit collection do not run in parallel with this class, and several
 * tests read the debug log back.
 */
using System.Text;
using Host;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Diagnostics;
using MelveVo.Plugin.Search.Elastic.Services.Listing;
using MelveVo.Plugin.Search.Elastic.Services.Sorting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Web.Models.Catalog;

namespace MelveVo.Plugin.Search.Elastic.Tests;

[Collection("Debug log")]
public class ListingSearchTests : IClassFixture<SearchFixture>
{
    private readonly SearchFixture _fixture;

    public ListingSearchTests(SearchFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Runs a storefront catalog action as the host does: the listing filter, then the action asking the
    /// (decorated) product service for the page's products.
    /// </summary>
    private async Task<(ListingContext Listing, IPagedList<Product> Products)> RenderAsync(string action, string key, string value,
        int orderBy, int pageSize = 10)
    {
        using var scope = _fixture.Provider.CreateScope();
        var services = scope.ServiceProvider;
        var httpContext = new DefaultHttpContext { RequestServices = services };
        // The query string holds the page's key (q or categoryId) and orderby, and these are what
        // the filter turns into the ListingContext.
        httpContext.Request.QueryString = QueryString.Create(new Dictionary<string, string> { [key] = value, ["orderby"] = orderBy.ToString() });
        var routeData = new RouteData();
        routeData.Values["controller"] = "Catalog";
        routeData.Values["action"] = action;
        var actionContext = new ActionContext(httpContext, routeData, new ActionDescriptor());
        // ListingContext is resolved from the scope the filter uses, so after the filter has run
        // it shows what the filter decided.
        var listing = services.GetRequiredService<ListingContext>();
        IPagedList<Product> products = null;

        await ActivatorUtilities.CreateInstance<ListingActionFilter>(services).OnActionExecutionAsync(
            new ActionExecutingContext(actionContext, [], new Dictionary<string, object>(), null),
            async () =>
            {
                // Search pages pass the keywords and no category. Other pages pass the listing's
                // entity id as their only category. The sort comes from EffectiveSortId.
                products = await services.GetRequiredService<IProductService>().SearchProductsAsync(
                    pageSize: pageSize,
                    categoryIds: listing.IsSearch ? null : [listing.EntityId],
                    storeId: listing.StoreId,
                    visibleIndividuallyOnly: true,
                    keywords: listing.IsSearch ? value : null,
                    languageId: listing.LanguageId,
                    orderBy: (ProductSortingEnum)listing.EffectiveSortId);
                // Returning an executed context with no exception lets the filter finish as if the
                // action had completed.
                return new ActionExecutedContext(actionContext, [], null);
            });

        return (listing, products);
    }

    /// <summary>
    /// Reads the whole debug log as UTF-8, and a null read becomes an empty byte array.
    /// </summary>
    private static async Task<string> DebugLogAsync() =>
        Encoding.UTF8.GetString(await new ZENDATRALogger(true).ReadAllBytesAsync() ?? []);

    [Fact]
    public async Task SearchPageFallsBackToSqlWhenTheEngineRefusesTheQuery()
    {
        var (listing, products) = await RenderAsync("Search", "q", "shoe", 5);

        Assert.Equal(new[] { "Blue shoe", "Red shoe" }, products.Select(p => p.Name));
        // The inner catalog search served the page, and the requested sort 5 was kept.
        Assert.Equal(ListingExecutor.Inner, listing.Executor);
        Assert.Equal(5, listing.EffectiveSortId);
        Assert.Contains("Falling back to catalog search for Search: Elasticsearch returned HTTP 400", await DebugLogAsync());

        (_, products) = await RenderAsync("Search", "q", "shoe", 5, pageSize: 2000);
        Assert.Equal(2, products.TotalCount);
        Assert.Contains("page size 2000 exceeds maximum 1000", await DebugLogAsync());
    }

    [Fact]
    public async Task CategoryBestSellersRunThroughTheSqlSortExecutorInStatsOrder()
    {
        // orderby 100 on category 1 is served by the SQL sort executor in statistics order: Blue
        // shoe, then Red shoe, then Green hat.
        var (listing, products) = await RenderAsync("Category", "categoryId", "1", 100);

        Assert.Equal(new[] { "Blue shoe", "Red shoe", "Green hat" }, products.Select(p => p.Name));
        Assert.Equal(ListingPageType.Category, listing.PageType);
        Assert.Equal(ListingExecutor.SqlSort, listing.Executor);
    }

    [Fact]
    public async Task CategoryPageThroughTheHostsControllerOffersItsSortsWithTheRequestedOneSelected()
    {
        using var scope = _fixture.Provider.CreateScope();
        var services = scope.ServiceProvider;
        var httpContext = new DefaultHttpContext { RequestServices = services };
        // The accessor is given this context so that services reading the current request see it.
        // Here categoryId and orderby arrive as route values, and the host's CatalogController
        // builds the model.
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = httpContext;
        var routeData = new RouteData { Values = { ["controller"] = "Catalog", ["action"] = "Category", ["categoryId"] = "1", ["orderby"] = "100" } };
        var actionContext = new ActionContext(httpContext, routeData, new ControllerActionDescriptor());
        var controller = ActivatorUtilities.CreateInstance<CatalogController>(services);
        controller.ControllerContext = new ControllerContext(actionContext);
        IActionResult result = null;

        await ActivatorUtilities.CreateInstance<ListingActionFilter>(services).OnActionExecutionAsync(
            new ActionExecutingContext(actionContext, [], new Dictionary<string, object>(), controller),
            async () =>
            {
                result = await controller.Category(1, 100);
                return new ActionExecutedContext(actionContext, [], controller);
            });

        var model = Assert.IsType<CategoryModel>(Assert.IsType<ViewResult>(result).Model).CatalogProductsModel;
        // The category page offers sorts 0, 5, 100 and 103, and the requested 100 is selected with
        // the label Best sellers.
        Assert.Equal(new[] { "0", "5", "100", "103" }, model.AvailableSortOptions.Select(option => option.Value));
        Assert.Equal("Best sellers", Assert.Single(model.AvailableSortOptions, option => option.Selected).Text);
    }

    [Fact]
    public async Task SortCatalogGivesEachPageItsOptionsAndDefault()
    {
        using var scope = _fixture.Provider.CreateScope();
        var sorts = scope.ServiceProvider.GetRequiredService<ISortCatalog>();

        // The sorts offered depend on page and executor. A category under Engine gets 0, 5, 100
        // and 103, under Inner only 0 and 5, and manufacturer pages get only 0 and 5.
        Assert.Equal(new[] { 0, 5, 100, 103 }, await sorts.GetAvailableSortIdsAsync(ListingPageType.Category, ListingExecutor.Engine));
        Assert.Equal(new[] { 0, 5 }, await sorts.GetAvailableSortIdsAsync(ListingPageType.Category, ListingExecutor.Inner));
        Assert.Equal(new[] { 0, 5 }, await sorts.GetAvailableSortIdsAsync(ListingPageType.Manufacturer, ListingExecutor.Engine));
        // The category default is best sellers, which waits for the statistics.
        Assert.Equal(0, await sorts.GetDefaultSortIdAsync(ListingPageType.Category));
        // A requested 100 is kept on a category under SqlSort, but on a search page under Engine
        // it resolves to 0.
        Assert.Equal(100, await sorts.ResolveSortIdAsync(ListingPageType.Category, 100, ListingExecutor.SqlSort));
        Assert.Equal(0, await sorts.ResolveSortIdAsync(ListingPageType.Search, 100, ListingExecutor.Engine));
        Assert.Equal("Best sellers", await sorts.GetLabelAsync(100, ListingPageType.Category));
    }

    [Fact]
    public async Task DiagnosticsReportTheEngineErrorAndAnalyzeText()
    {
        using var scope = _fixture.Provider.CreateScope();
        var services = scope.ServiceProvider;

        // The console run fails with the engine's 400, yet it still returns the request JSON,
        // which contains the query.
        var console = await services.GetRequiredService<SearchConsoleService>().RunAsync(new ConsoleRequest { Query = "shoe" });
        Assert.False(console.Success);
        Assert.Contains("HTTP 400", console.Error);
        Assert.Contains("\"shoe\"", console.RequestJson);

        // A golden query expecting product 1 produces an error and no results, because the engine
        // refuses the search.
        await _fixture.InsertAsync(new ElasticGoldenQuery { Query = "shoe", ExpectedProductIds = "1" });
        var golden = await services.GetRequiredService<GoldenSetRunner>().RunAsync();
        Assert.False(string.IsNullOrEmpty(golden.Error));
        Assert.Empty(golden.Results);

        // Analysis of the name_l1 field succeeds even though searches fail, and it returns
        // lowercased tokens.
        var analyzed = await services.GetRequiredService<SearchConsoleService>().AnalyzeAsync("Red Shoes", "name_l1", null);
        Assert.True(analyzed.Success, analyzed.Error);
        Assert.Equal(new[] { "red", "shoes" }, analyzed.Tokens);
    }
}
