/*
 * Renders the search box suggestions view only when the plugin is enabled, autocomplete shows SKU
 * or price, and the passed SearchBoxModel does not turn autocomplete off; otherwise, or on any
 * exception, it returns empty content. Errors go to _zendatraLogger whenever showDebugInfo is set,
 * and to ILogger at most once per minute, throttled by a static timestamp shared by every
 * instance.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Logging;
using Nop.Web.Framework.Components;
using Nop.Web.Models.Catalog;
using MelveVo.Plugin.Search.Elastic.Logger;
using Task = System.Threading.Tasks.Task;

namespace MelveVo.Plugin.Search.Elastic.Components
{
    [ViewComponent(Name = "MelveVoElasticSearchBoxSuggestions")]
    public class SearchBoxSuggestionsViewComponent : NopViewComponent
    {
        private const string ViewPath = "~/Plugins/MelveVo.ElasticSearch/Views/SearchBoxSuggestions/Default.cshtml";
        private readonly ElasticSearchSettings _elasticSearchSettings;
        private readonly ZENDATRALogger _zendatraLogger;
        private readonly ILogger _logger;

        private static readonly TimeSpan ErrorLogInterval = TimeSpan.FromMinutes(1L);
        /// <summary>
        /// Static so the one-minute throttle holds across requests; only the "SearchBoxSuggestions"
        /// key is used.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> LastErrorLogTimes = new ConcurrentDictionary<string, DateTime>();

        public SearchBoxSuggestionsViewComponent(ElasticSearchSettings elasticSearchSettings, ZENDATRALogger zendatraLogger, ILogger logger)
        {
            _elasticSearchSettings = elasticSearchSettings;
            _zendatraLogger = zendatraLogger;
            _logger = logger;
        }

        private async Task LogErrorAsync(string message, Exception exception)
        {
            // Logging failures are swallowed so error reporting never throws out of InvokeAsync's
            // catch.
            try
            {
                if (_elasticSearchSettings.showDebugInfo)
                    await _zendatraLogger.LogMessageAsync($"Search box suggestions error: {message}, exception: {exception}");
                DateTime utcNow = DateTime.UtcNow;
                // Example: an error at 10:00:30 after one logged at 10:00:00 is 30 s later, under
                // the interval, so only the debug log above records it.
                if (LastErrorLogTimes.TryGetValue("SearchBoxSuggestions", out DateTime lastLogged) && utcNow - lastLogged < ErrorLogInterval)
                    return;
                // Stored before ErrorAsync, so the window still starts if that call throws.
                LastErrorLogTimes["SearchBoxSuggestions"] = utcNow;
                await _logger.ErrorAsync(PluginLog.SystemName + ": " + message, exception);
            }
            catch
            {
            }
        }

        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            try
            {
                // && binds tighter than ||, so this reads: disabled, or neither SKU nor price
                // shown.
                if (!_elasticSearchSettings.Enabled || !_elasticSearchSettings.AutocompleteShowSku && !_elasticSearchSettings.AutocompleteShowPrice)
                    return Content(string.Empty);
                // Null or non-SearchBoxModel data does not block the view.
                if (additionalData is SearchBoxModel model && !model.AutoCompleteEnabled)
                    return Content(string.Empty);
                return View(ViewPath);
            }
            catch (Exception ex)
            {
                await LogErrorAsync("SearchBoxSuggestionsViewComponent.InvokeAsync", ex);
                return Content(string.Empty);
            }
        }
    }
}
