/*
 * Decides whether the search page shows a notice and renders it. It reads the page type, query and
 * last result from the injected ListingContext, and returns empty content unless the plugin is
 * enabled, the page is a search, a result exists, and that result came from the fuzzy or relaxed
 * stage or carries a suggestion. When it does render, the model holds the localized relaxed
 * message and a route URL that re-runs the search with the suggestion, shown through a fixed view.
 * Any exception is swallowed and logged with a one-minute throttle, and empty content is returned
 * so the storefront page still renders.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Models;
using MelveVo.Plugin.Search.Elastic.Services.Listing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Web.Framework.Components;
using System.Collections.Concurrent;

namespace MelveVo.Plugin.Search.Elastic.Components;

/// <summary>
/// Renders the localized notice shown above search results when the engine fell back to a
/// fuzzy or relaxed stage, together with an optional "Did you mean?" suggestion link.
/// </summary>
[ViewComponent(Name = "MelveVoElasticSearchNotice")]
public class SearchNoticeViewComponent : NopViewComponent
{
    /// <summary>
    /// An app-relative path starting with "~/" is used as given, so the view is not looked up in
    /// the usual view locations.
    /// </summary>
    private const string ViewPath = "~/Plugins/MelveVo.ElasticSearch/Views/SearchNotice/Default.cshtml";
    /// <summary>
    /// With the shown prefix this resolves to "MelveVo.Search.Elastic.Notice.Relaxed".
    /// </summary>
    private const string RelaxedNoticeResourceName = ElasticDefaults.LocalePrefix + "Notice.Relaxed";
    /// <summary>
    /// Serves as the default when the resource is missing and as the replacement when a translation
    /// cannot be formatted. Its single {0} receives the query.
    /// </summary>
    private const string FallbackTemplate = "No exact matches for \"{0}\". Showing similar results.";

    /// <summary>
    /// The throttle window for the error logger. The debug logger is not throttled.
    /// </summary>
    private static readonly TimeSpan ErrorLogDedup = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Static, so the last-logged time is shared by every instance and request in the process. It
    /// holds only the one key used below.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> LastErrorUtc = new();

    private readonly ElasticSearchSettings _settings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly ILocalizationService _localizationService;
    private readonly Nop.Services.Logging.ILogger _logger;
    private readonly IWorkContext _workContext;
    private readonly ListingContext _listingContext;

    public SearchNoticeViewComponent(
        ElasticSearchSettings elasticSearchSettings,
        ZENDATRALogger zendatraLogger,
        ILocalizationService localizationService,
        Nop.Services.Logging.ILogger logger,
        IWorkContext workContext,
        ListingContext listingContext)
    {
        _settings = elasticSearchSettings;
        _zendatraLogger = zendatraLogger;
        _localizationService = localizationService;
        _logger = logger;
        _workContext = workContext;
        _listingContext = listingContext;
    }

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        try
        {
            // Exits before touching the result, so other page types and a disabled plugin never
            // render anything.
            if (!_settings.Enabled || _listingContext.PageType != ListingPageType.Search)
            {
                return Content(string.Empty);
            }

            var result = _listingContext.LastResult;
            if (result == null)
            {
                return Content(string.Empty);
            }

            // Strict, Prefix and None count as not relaxed.
            var isRelaxed = result.Stage == SearchStage.Fuzzy || result.Stage == SearchStage.Relaxed;
            // Trimming turns a whitespace-only suggestion such as "  " into "", which the next
            // check treats as no suggestion.
            var suggestion = result.Suggestion?.Trim();
            // For example, a Strict result with no suggestion renders nothing, while a Strict
            // result with the suggestion "shoe" renders only the link.
            if (!isRelaxed && string.IsNullOrEmpty(suggestion))
            {
                return Content(string.Empty);
            }

            // A null query is shown, and formatted into the message, as an empty string.
            var query = _listingContext.Query ?? string.Empty;
            // The message is formatted only when relaxed. The URL comes from the route named by
            // PluginLog.SearchRouteName, with the suggestion as the "q" route value.
            var model = new SearchNoticeModel
            {
                Query = query,
                IsRelaxed = isRelaxed,
                RelaxedMessage = isRelaxed
                    ? await FormatMessageAsync(query)
                    : string.Empty,
                Suggestion = suggestion ?? string.Empty,
                SuggestionUrl = string.IsNullOrEmpty(suggestion)
                    ? string.Empty
                    : Url.RouteUrl(PluginLog.SearchRouteName, new RouteValueDictionary { { "q", suggestion } })
            };

            return View(ViewPath, model);
        }
        catch (Exception exception)
        {
            // Awaited inside the catch. Because LogSuppressedAsync swallows its own errors, the
            // empty result below is still returned.
            await LogSuppressedAsync("View component failed", exception);
            return Content(string.Empty);
        }
    }

    /// <summary>
    /// Formats the localized notice, falling back to the default template when the translation
    /// carries a malformed placeholder.
    /// </summary>
    private async Task<string> FormatMessageAsync(string query)
    {
        var language = await _workContext.GetWorkingLanguageAsync();
        // With logIfNotFound set to false and FallbackTemplate as the default value, a missing
        // resource yields the built-in template without writing a log entry.
        var template = await _localizationService.GetResourceAsync(RelaxedNoticeResourceName, language.Id, false, FallbackTemplate);
        try
        {
            // A translation using "{1}", or containing an unbalanced brace, throws a
            // FormatException because only one argument is passed. A template without any
            // placeholder is returned without the query.
            return string.Format(template, query);
        }
        catch (FormatException)
        {
            return string.Format(FallbackTemplate, query);
        }
    }

    /// <summary>
    /// Writes every failure to the plugin's debug logger when showDebugInfo is on. It writes to the
    /// store logger at most once per ErrorLogDedup window.
    /// </summary>
    private async Task LogSuppressedAsync(string message, Exception exception)
    {
        try
        {
            if (_settings.showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync($"View component suppressed: {message}: {exception}");
            }

            var now = DateTime.UtcNow;
            // The stored time changes only when an entry is written. For example, failures at
            // 12:00:00 and 12:00:40 log once, and a failure at 12:01:05 logs again because 65
            // seconds is at least 60.
            if (LastErrorUtc.TryGetValue(PluginLog.SearchNoticeErrorLogKey, out var last) && now - last < ErrorLogDedup)
            {
                return;
            }

            LastErrorUtc[PluginLog.SearchNoticeErrorLogKey] = now;
            await _logger.ErrorAsync($"{PluginLog.SystemName} view component failed: {message}", exception);
        }
        catch
        {
            // Logging must never propagate out of a storefront view component.
        }
    }
}
