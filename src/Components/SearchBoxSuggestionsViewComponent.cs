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
        private static readonly ConcurrentDictionary<string, DateTime> LastErrorLogTimes = new ConcurrentDictionary<string, DateTime>();

        public SearchBoxSuggestionsViewComponent(ElasticSearchSettings elasticSearchSettings, ZENDATRALogger zendatraLogger, ILogger logger)
        {
            this._elasticSearchSettings = elasticSearchSettings;
            this._zendatraLogger = zendatraLogger;
            this._logger = logger;
        }

        private async Task LogErrorAsync(string message, Exception exception)
        {
            try
            {
                if (this._elasticSearchSettings.showDebugInfo)
                    await this._zendatraLogger.LogMessageAsync($"Search box suggestions error: {message}, exception: {exception}");
                DateTime utcNow = DateTime.UtcNow;
                if (SearchBoxSuggestionsViewComponent.LastErrorLogTimes.TryGetValue("SearchBoxSuggestions", out DateTime lastLogged) && utcNow - lastLogged < SearchBoxSuggestionsViewComponent.ErrorLogInterval)
                    return;
                SearchBoxSuggestionsViewComponent.LastErrorLogTimes["SearchBoxSuggestions"] = utcNow;
                await this._logger.ErrorAsync(PluginLog.SystemName + ": " + message, exception);
            }
            catch
            {
            }
        }

        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            try
            {
                if (!this._elasticSearchSettings.Enabled || !this._elasticSearchSettings.AutocompleteShowSku && !this._elasticSearchSettings.AutocompleteShowPrice)
                    return this.Content(string.Empty);
                if (additionalData is SearchBoxModel model && !model.AutoCompleteEnabled)
                    return this.Content(string.Empty);
                return this.View(ViewPath);
            }
            catch (Exception ex)
            {
                await this.LogErrorAsync("SearchBoxSuggestionsViewComponent.InvokeAsync", ex);
                return this.Content(string.Empty);
            }
        }
    }
}
