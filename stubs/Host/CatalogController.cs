// Stand-in for the store's catalogue pages: the search page, category pages and the search box's autocomplete,
// with a plain product page. Each asks the (decorated) product service and publishes the prepared model as the store does.
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Events;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Models;
using Nop.Web.Models.Catalog;
using Microsoft.AspNetCore.Mvc;

namespace Host;

public class CatalogController : Controller
{
    /// <summary>
    /// The page size is fixed at 20 and no page number is read, unlike the store, which pages its
    /// results according to its catalogue settings.
    /// </summary>
    private const int PageSize = 20;

    private readonly IProductService _productService;
    private readonly IEventPublisher _eventPublisher;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly CatalogSettings _catalogSettings;

    public CatalogController(IProductService productService, IEventPublisher eventPublisher, IStoreContext storeContext, IWorkContext workContext, CatalogSettings catalogSettings)
    {
        _productService = productService;
        _eventPublisher = eventPublisher;
        _storeContext = storeContext;
        _workContext = workContext;
        _catalogSettings = catalogSettings;
    }

    [HttpGet("search", Name = "ProductSearch")]
    public async Task<IActionResult> Search(string q, int? orderby)
    {
        var model = new SearchModel();
        model.CatalogProductsModel.AllowProductSorting = _catalogSettings.AllowProductSorting;
        if (!string.IsNullOrWhiteSpace(q))
            model.CatalogProductsModel.Products = Overview(await FindAsync(orderby, PageSize, keywords: q));
        if (!string.IsNullOrWhiteSpace(q) && model.CatalogProductsModel.Products.Count == 0)
            model.CatalogProductsModel.NoResultMessage = "No products were found that matched your criteria.";

        await _eventPublisher.PublishAsync(new ModelPreparedEvent<BaseNopModel>(model));
        return View(model);
    }

    [HttpGet("category/{categoryId:int}", Name = "Category")]
    public async Task<IActionResult> Category(int categoryId, int? orderby)
    {
        var model = new CategoryModel();
        model.CatalogProductsModel.AllowProductSorting = _catalogSettings.AllowProductSorting;
        model.CatalogProductsModel.Products = Overview(await FindAsync(orderby, PageSize, categoryIds: new List<int> { categoryId }));

        await _eventPublisher.PublishAsync(new ModelPreparedEvent<BaseNopModel>(model));
        return View(model);
    }

    [HttpGet("catalog/searchtermautocomplete")]
    public async Task<IActionResult> SearchTermAutoComplete(string term)
    {
        // Eight products are returned, with no minimum term length, where the store takes both
        // from its catalogue settings.
        var products = string.IsNullOrWhiteSpace(term) ? new List<Product>() : await FindAsync(null, 8, keywords: term);
        return Json(products.Select(p => new { label = p.Name, producturl = Url.Action("ProductDetails", "Product", new { productId = p.Id }), sku = p.Sku, price = p.Price.ToString("0.00") }));
    }

    private static IList<ProductOverviewModel> Overview(IEnumerable<Product> products) =>
        products.Select(p => new ProductOverviewModel { Id = p.Id, Name = p.Name, Sku = p.Sku }).ToList();

    private async Task<IList<Product>> FindAsync(int? orderBy, int pageSize, string keywords = null, IList<int> categoryIds = null)
    {
        var products = await _productService.SearchProductsAsync(
            pageSize: pageSize,
            categoryIds: categoryIds,
            storeId: (await _storeContext.GetCurrentStoreAsync()).Id,
            visibleIndividuallyOnly: true,
            keywords: keywords,
            languageId: (await _workContext.GetWorkingLanguageAsync()).Id,
            orderBy: (ProductSortingEnum)(orderBy ?? 0));

        return products.ToList();
    }
}

public class ProductController : Controller
{
    private readonly IProductService _productService;

    public ProductController(IProductService productService)
    {
        _productService = productService;
    }

    [HttpGet("product/{productId:int}")]
    public async Task<IActionResult> ProductDetails(int productId)
    {
        var product = (await _productService.GetProductsByIdsAsync(new[] { productId })).FirstOrDefault();
        return product == null ? NotFound() : Content($"{product.Name} (SKU {product.Sku}): {product.Price:0.00}");
    }
}
