/*
 * Reacts to nopCommerce model-prepared events for storefront product listings while the Elastic
 * search plugin is enabled. It takes the CatalogProductsModel out of the prepared page model and
 * rebuilds its sort dropdown from ISortCatalog for the current page type and listing executor.
 * When the listing is empty and carries a spelling suggestion, it also sets a localized "did you
 * mean" message. Per-request state comes from the scoped ListingContext and from
 * HttpContext.Items, which holds a once-per-request flag and possibly a probed executor value.
 * Every exception is caught and passed to the throttled LogErrorAsync, so none leaves
 * HandleEventAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Listing;
using MelveVo.Plugin.Search.Elastic.Services.Sorting;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Services.Events;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Models;
using Nop.Web.Models.Catalog;

namespace MelveVo.Plugin.Search.Elastic.Infrastructure;

public class SortOptionsModelPreparedConsumer : IConsumer<ModelPreparedEvent<BaseNopModel>>
{
    /// <summary>
    /// Applies the storefront sort dropdown options to the rendered product list model.
    /// </summary>
    /// <param name="elasticSearchSettings">The elastic search settings.</param>
    /// <param name="zendatraLogger">The application logger.</param>
    /// <param name="httpContextAccessor">The HTTP context accessor.</param>
    /// <param name="listingContext">The listing context.</param>
    /// <param name="localizationService">The localization service.</param>
    /// <param name="logger">The nopCommerce logger.</param>
    /// <param name="sortCatalog">The sort catalog.</param>
    /// <param name="workContext">The work context.</param>
    public SortOptionsModelPreparedConsumer(
        ElasticSearchSettings elasticSearchSettings,
        ZENDATRALogger zendatraLogger,
        IHttpContextAccessor httpContextAccessor,
        ListingContext listingContext,
        Lazy<Nop.Services.Localization.ILocalizationService> localizationService,
        Lazy<Nop.Services.Logging.ILogger> logger,
        Lazy<ISortCatalog> sortCatalog,
        Lazy<IWorkContext> workContext)
    {
        // The Lazy dependencies are only resolved on first .Value access, so localization and work
        // context are only created when a suggestion message is actually built.
        _elasticSearchSettings = elasticSearchSettings;

        _zendatraLogger = zendatraLogger;

        _httpContextAccessor = httpContextAccessor;

        _listingContext = listingContext;

        _localizationService = localizationService;

        _logger = logger;

        _sortCatalog = sortCatalog;

        _workContext = workContext;
    }

    /// <summary>
    /// Handles the model-prepared event for product list views.
    /// </summary>
    /// <param name="eventMessage">The model-prepared event.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task HandleEventAsync(ModelPreparedEvent<BaseNopModel> eventMessage)
    {
        try
        {
            // Nothing is done when the plugin is off, the request is not a listing, or the listing
            // is an autocomplete call.
            if (!_elasticSearchSettings.Enabled
                || !_listingContext.IsListing
                || _listingContext.PageType == ListingPageType.Autocomplete)
                return;

            // A null event or a model type without a product list yields null and ends the
            // handler.
            var model = GetCatalogProductsModel(eventMessage?.Model);
            if (model == null)
                return;

            var httpContext = _httpContextAccessor.HttpContext;
            if (httpContext != null)
            {
                // The flag in HttpContext.Items limits the work to once per request even if the
                // event fires for several models; without an HttpContext there is no such guard.
                if (httpContext.Items.ContainsKey(ApplyFlag))
                    return;

                httpContext.Items[ApplyFlag] = true;
            }

            // The executor decides which sort ids are offered, so it must be known before
            // ApplySortAsync.
            var executor = ResolveExecutor(httpContext);

            await ApplySortAsync(model, executor);
            await ApplyDidYouMeanMessageAsync(model);

            if (_elasticSearchSettings.showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync(
                    $"Sort options prepared: type={_listingContext.PageType}, executor={executor}, selectedSortId={model.OrderBy}, options={string.Join(",", model.AvailableSortOptions.Select(option => option.Value))}");
            }
        }
        catch (Exception exception)
        {
            await LogErrorAsync("HandleEventAsync", exception);
        }
    }

    private async Task LogErrorAsync(string message, Exception exception)
    {
        try
        {
            if (_elasticSearchSettings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"{message}: {exception}");

            // All errors share one fixed key, so the nopCommerce log gets at most one entry per
            // minute from this class. For example, errors at 0s, 30s and 61s send the first and
            // third and drop the second. The debug message above is written before this check and
            // is not throttled.
            var now = DateTime.UtcNow;
            if (_lastReportedErrors.TryGetValue(ErrorThrottleKey, out var lastReportedError)
                && now - lastReportedError < ErrorTtl)
                return;

            _lastReportedErrors[ErrorThrottleKey] = now;

            await _logger.Value.ErrorAsync($"{PluginLog.SystemName} {message}", exception);
        }
        catch
        {
        }
    }

    private static CatalogProductsModel GetCatalogProductsModel(BaseNopModel model)
    {
        // Category, manufacturer, vendor, tag and search page models each wrap a product list. Any
        // other model type maps to null.
        return model switch
        {
            CatalogProductsModel catalogProductsModel => catalogProductsModel,
            CategoryModel categoryModel => categoryModel.CatalogProductsModel,
            ManufacturerModel manufacturerModel => manufacturerModel.CatalogProductsModel,
            VendorModel vendorModel => vendorModel.CatalogProductsModel,
            ProductsByTagModel productsByTagModel => productsByTagModel.CatalogProductsModel,
            SearchModel searchModel => searchModel.CatalogProductsModel,
            _ => null
        };
    }

    private ListingExecutor ResolveExecutor(HttpContext httpContext)
    {
        // An executor already set on the listing context wins, except that Inner is replaced by
        // SqlSort on non-search listings. For example, Inner on a category page returns SqlSort,
        // and Inner on a search page stays Inner.
        var resolved = _listingContext.Executor;
        if (resolved != ListingExecutor.None)
        {
            if (resolved == ListingExecutor.Inner && !_listingContext.IsSearch)
                return ListingExecutor.SqlSort;

            return resolved;
        }

        // A probe stored the real outcome for this request — use it.
        if (httpContext != null
            && httpContext.Items.TryGetValue(RequestKeys.ListingExecutor, out var executorValue)
            && executorValue is ListingExecutor contextExecutor)
            return contextExecutor;

        // Non-search listings sort through the DB; search keeps its engine-native order.
        return _listingContext.IsSearch ? ListingExecutor.Inner : ListingExecutor.SqlSort;
    }

    private async Task ApplySortAsync(CatalogProductsModel model, ListingExecutor executor)
    {
        var effectiveSortId = _listingContext.EffectiveSortId;

        // With sorting disabled, only the selected id is recorded and the existing options are
        // left as they are.
        if (!model.AllowProductSorting)
        {
            model.OrderBy = effectiveSortId;
            return;
        }

        var sortCatalog = _sortCatalog.Value;

        var availableSortIds = (await sortCatalog.GetAvailableSortIdsAsync(_listingContext.PageType, executor))
            .ToList();

        // For example, available ids [5, 10, 15] with an effective id of 0 become [0, 5, 10, 15],
        // so the dropdown can still show the current choice as selected.
        if (!availableSortIds.Contains(effectiveSortId))
        {
            // Keeps the selected option present in the list.
            availableSortIds.Insert(0, effectiveSortId);
        }

        var options = new List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>(availableSortIds.Count);
        foreach (var sortId in availableSortIds)
        {
            options.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem
            {
                Text = await sortCatalog.GetLabelAsync(sortId, _listingContext.PageType),
                Value = sortId.ToString(CultureInfo.InvariantCulture),
                Selected = sortId == effectiveSortId
            });
        }

        model.AvailableSortOptions = options;
        model.OrderBy = effectiveSortId;
    }

    private async Task ApplyDidYouMeanMessageAsync(CatalogProductsModel model)
    {
        // Trimming means a whitespace-only suggestion counts as empty and no message is set.
        var suggestion = _listingContext.LastResult?.Suggestion?.Trim();
        if (string.IsNullOrEmpty(suggestion))
            return;

        // A null Products list makes the comparison false, so it is treated as no products. The
        // suggestion is only shown when the listing is empty and no warning is already displayed.
        if (model.Products?.Count > 0 || !string.IsNullOrEmpty(model.WarningMessage))
            return;

        var language = await _workContext.Value.GetWorkingLanguageAsync();
        // Logging for a missing resource is off, and DidYouMeanDefault is passed as the fallback
        // text.
        var template = await _localizationService.Value.GetResourceAsync(
            DidYouMeanResource,
            language.Id,
            logIfNotFound: false,
            defaultValue: DidYouMeanDefault,
            returnEmptyIfNotFound: false);

        model.NoResultMessage = FormatDidYouMeanMessage(template, suggestion);
    }

    private static string FormatDidYouMeanMessage(string template, string suggestion)
    {
        try
        {
            // A template with malformed placeholders throws FormatException and falls back to the
            // built-in English text. A template without {0} is returned as it is, without the
            // suggestion.
            return string.Format(template, suggestion);
        }
        catch (FormatException)
        {
            return string.Format(DidYouMeanDefault, suggestion);
        }
    }

    /// <summary>
    /// The key in HttpContext.Items that marks the sort options as already applied for the request.
    /// </summary>
    private const string ApplyFlag = "MelveVo.Elastic.SortOptionsApplied";
    private const string DidYouMeanResource = "MelveVo.Search.Elastic.DidYouMean";
    private const string DidYouMeanDefault = "No products were found. Did you mean \"{0}\"?";
    private const string ErrorThrottleKey = nameof(SortOptionsModelPreparedConsumer);

    private static readonly TimeSpan ErrorTtl = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Static and concurrent because consumer instances and requests are many while the error
    /// throttle window must be shared across all of them.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> _lastReportedErrors = new();

    private readonly ElasticSearchSettings _elasticSearchSettings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ListingContext _listingContext;
    private readonly Lazy<Nop.Services.Localization.ILocalizationService> _localizationService;
    private readonly Lazy<Nop.Services.Logging.ILogger> _logger;
    private readonly Lazy<ISortCatalog> _sortCatalog;
    private readonly Lazy<IWorkContext> _workContext;
}
