/*
 * Runs before every MVC action but acts only on the Catalog actions listed in Actions, and only
 * while the plugin is enabled. It reads the page's entity id or keywords, its facets and its sort
 * from route, query or form values. It fills the shared ListingContext with these and with the
 * current store, language and customer roles, and records in HttpContext.Items the executor
 * expected to serve the listing. The sort is resolved against that executor before the action
 * runs. After the action, the executor that ListingContext reports, when one is set, replaces the
 * expected one.
 */
using System.Globalization;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using MelveVo.Plugin.Search.Elastic.Services.Query;
using MelveVo.Plugin.Search.Elastic.Services.Sorting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Nop.Core;
using Nop.Services.Customers;

namespace MelveVo.Plugin.Search.Elastic.Services.Listing;

/// <summary>
/// Global MVC filter that describes the listing a catalog action renders (<see cref="ListingContext"/>)
/// before the action runs, so that the product service decorator and the sort consumer can serve it.
/// On the search page, a keyword that is exactly one product's code opens that product when
/// <c>ExactCodeRedirect</c> is on.
/// </summary>
public class ListingActionFilter : IAsyncActionFilter
{
    private const string CatalogController = "Catalog";

    /// <summary>Catalog actions by name: the page type they render and the value holding the entity id or the keywords.</summary>
    private static readonly Dictionary<string, (ListingPageType PageType, string Key)> Actions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Category"] = (ListingPageType.Category, "categoryId"),
        ["GetCategoryProducts"] = (ListingPageType.Category, "categoryId"),
        ["Manufacturer"] = (ListingPageType.Manufacturer, "manufacturerId"),
        ["GetManufacturerProducts"] = (ListingPageType.Manufacturer, "manufacturerId"),
        ["Vendor"] = (ListingPageType.Vendor, "vendorId"),
        ["GetVendorProducts"] = (ListingPageType.Vendor, "vendorId"),
        ["ProductsByTag"] = (ListingPageType.Tag, "productTagId"),
        ["GetTagProducts"] = (ListingPageType.Tag, "productTagId"),
        ["Search"] = (ListingPageType.Search, "q"),
        ["SearchProducts"] = (ListingPageType.Search, "q"),
        ["SearchTermAutoComplete"] = (ListingPageType.Autocomplete, "term")
    };

    private readonly ElasticSearchSettings _settings;
    private readonly ICustomerService _customerService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly ISortCatalog _sortCatalog;
    private readonly ListingContext _listingContext;
    /// <summary>
    /// The engine, index, search and license services are lazy, so requests that skip listing
    /// handling never construct them.
    /// </summary>
    private readonly Lazy<IEngineClient> _engineClient;
    private readonly Lazy<IIndexManager> _indexManager;
    private readonly Lazy<ISearchEngineService> _searchEngineService;
    private readonly Lazy<TestDataPlugin> _testDataPlugin;

    public ListingActionFilter(ElasticSearchSettings settings,
        ICustomerService customerService,
        IStoreContext storeContext,
        IWorkContext workContext,
        ISortCatalog sortCatalog,
        ListingContext listingContext,
        Lazy<IEngineClient> engineClient,
        Lazy<IIndexManager> indexManager,
        Lazy<ISearchEngineService> searchEngineService,
        Lazy<TestDataPlugin> testDataPlugin)
    {
        _settings = settings;
        _customerService = customerService;
        _storeContext = storeContext;
        _workContext = workContext;
        _sortCatalog = sortCatalog;
        _listingContext = listingContext;
        _engineClient = engineClient;
        _indexManager = indexManager;
        _searchEngineService = searchEngineService;
        _testDataPlugin = testDataPlugin;
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var values = context.RouteData.Values;
        // Any other controller, a missing action name or an unlisted action goes straight to the
        // action with ListingContext untouched.
        if (!_settings.Enabled
            || !string.Equals(values["controller"] as string, CatalogController, StringComparison.OrdinalIgnoreCase)
            || values["action"] is not string action
            || !Actions.TryGetValue(action, out var target))
        {
            await next();
            return;
        }

        // Reads a value from route data first, then the query string, then a form body. The form
        // is read only for form content types because Request.Form throws otherwise, and null
        // means the value is absent everywhere.
        string Value(string name)
        {
            if (values.TryGetValue(name, out var routeValue) && routeValue is not null)
                return Convert.ToString(routeValue, CultureInfo.InvariantCulture);

            var request = context.HttpContext.Request;
            if (request.Query.TryGetValue(name, out var queryValue))
                return queryValue.ToString();

            return request.HasFormContentType ? request.Form[name].ToString() : null;
        }

        _listingContext.PageType = target.PageType;
        // IsSearch is read after PageType is set. Search pages keep trimmed keywords, and other
        // pages keep an entity id, which is 0 when the value is missing or not a number.
        if (_listingContext.IsSearch)
            _listingContext.Query = Value(target.Key)?.Trim() ?? string.Empty;
        else
            _listingContext.EntityId = ParseInt(Value(target.Key)) ?? 0;

        // Only text that bool.TryParse accepts as true, such as "true" or "True", turns advanced
        // search on; an absent value or other text gives false.
        _listingContext.IsAdvancedSearch = bool.TryParse(Value("advs"), out var advanced) && advanced;
        _listingContext.Facets = ParseFacets(Value);
        _listingContext.StoreId = (await _storeContext.GetCurrentStoreAsync()).Id;
        _listingContext.LanguageId = (await _workContext.GetWorkingLanguageAsync()).Id;
        _listingContext.CustomerRoleIds = await _customerService.GetCustomerRoleIdsAsync(await _workContext.GetCurrentCustomerAsync());
        // Search pages are always in scope; other listings are in scope only when the configured
        // scope is not SearchOnly.
        _listingContext.InScope = _listingContext.IsSearch || (ListingScope)_settings.ScopeId != ListingScope.SearchOnly;
        _listingContext.ExpectsPriceProbes = _listingContext.PageType is ListingPageType.Category or ListingPageType.Manufacturer;

        // The expected executor is stored before the action runs, and it limits which sort ids are
        // offered. A requested sort the executor cannot serve resolves to the page's default.
        var executor = await GetExpectedExecutorAsync();
        context.HttpContext.Items[RequestKeys.ListingExecutor] = executor;
        _listingContext.RequestedSortId = ParseInt(Value("orderby"));
        _listingContext.EffectiveSortId = await _sortCatalog.ResolveSortIdAsync(_listingContext.PageType, _listingContext.RequestedSortId, executor);

        // Only the full Search action redirects, not SearchProducts. The license check comes last,
        // so it runs only when every other condition holds.
        if (string.Equals(action, "Search", StringComparison.OrdinalIgnoreCase)
            && _settings.ExactCodeRedirect
            && !string.IsNullOrEmpty(_listingContext.Query)
            && executor == ListingExecutor.Engine
            && await IsLicensedAsync())
        {
            var productId = await _searchEngineService.Value.FindExactCodeProductIdAsync(_listingContext.Query, _listingContext.StoreId, _listingContext.CustomerRoleIds);
            if (productId is { } id)
            {
                // Setting Result without calling next skips the action and the post-action step
                // below.
                context.Result = new RedirectToActionResult("ProductDetails", "Product", new { productId = id });
                return;
            }
        }

        await next();

        // The executor that actually served the listing, when reported, replaces the expected one.
        if (_listingContext.Executor != ListingExecutor.None)
            context.HttpContext.Items[RequestKeys.ListingExecutor] = _listingContext.Executor;
    }

    /// <summary>
    /// The engine when it can serve listings, else the fallback the decorator uses: the stock search
    /// for search pages, the SQL sort executor for the other listings.
    /// </summary>
    private async Task<ListingExecutor> GetExpectedExecutorAsync()
    {
        var engineClient = _engineClient.Value;
        // The engine serves only in-scope listings, and only while it is configured, its circuit
        // is closed and the index manager reports an index serving. The index check runs last.
        if (_listingContext.InScope && engineClient.IsConfigured && !engineClient.IsCircuitOpen &&
            await _indexManager.Value.IsServingAsync())
            return ListingExecutor.Engine;

        return _listingContext.IsSearch ? ListingExecutor.Inner : ListingExecutor.SqlSort;
    }

    private async Task<bool> IsLicensedAsync()
    {
        try
        {
            // Any status other than Expired or TrialExpired counts as licensed. An exception from
            // the check counts as unlicensed, so the search goes on without a redirect.
            return await _testDataPlugin.Value.GetLicenseStatusAsync() is not (LicenseStatus.Expired or LicenseStatus.TrialExpired);
        }
        catch
        {
            return false;
        }
    }

    private static int? ParseInt(string value)
    {
        // Null, blank or non-numeric text gives null. Invariant culture with the Integer style
        // allows surrounding whitespace and a leading sign.
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : null;
    }

    /// <summary>
    /// Splits on commas, drops parts that are not positive integers, removes duplicates and then
    /// caps the count: "3,abc,0,3,7" gives [3, 7].
    /// </summary>
    private static IList<int> ParseIds(string value)
    {
        return (value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(ParseInt)
            .Where(id => id > 0)
            .Select(id => id.Value)
            .Distinct()
            .Take(FacetState.MaxIdsPerFacet)
            .ToList();
    }

    /// <summary>
    /// Reads the facet selections: id lists, a "from-to" price window, a minimum rating and flags.
    /// </summary>
    private static FacetState ParseFacets(Func<string, string> value)
    {
        // A price window needs exactly one hyphen. "10-50" gives 10 and 50, and "10-" gives 10
        // with no upper bound, while "50" or "-5-10" do not split into two parts and give neither
        // bound.
        var price = (value(FacetState.PriceParam) ?? string.Empty).Split('-');
        decimal? Price(int index) => price.Length == 2 &&
            decimal.TryParse(price[index], NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : null;

        // Id lists go through ParseIds, and each flag is on only for the exact text "1", so "true"
        // leaves it off.
        return new FacetState
        {
            CategoryIds = ParseIds(value(FacetState.CategoriesParam)),
            BrandIds = ParseIds(value(FacetState.BrandsParam)),
            VendorIds = ParseIds(value(FacetState.VendorsParam)),
            SpecOptionIds = ParseIds(value(FacetState.SpecsParam)),
            PriceFrom = Price(0),
            PriceTo = Price(1),
            MinRating = ParseInt(value(FacetState.RatingParam)),
            InStockOnly = value(FacetState.InStockParam) == "1",
            OnSaleOnly = value(FacetState.OnSaleParam) == "1",
            NewOnly = value(FacetState.NewParam) == "1"
        };
    }
}
