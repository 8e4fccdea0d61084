using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Services.Stores;
using System.Net;
using System.Text.Json;
using Nop.Core.Infrastructure;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using System.Linq.Expressions;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Search.Elastic.Services.Index
{
    /// <summary>
    /// Provides operations for managing Elasticsearch indexes.
    /// </summary>
    public partial class IndexManager : IIndexManager
    {
        /// <summary>
        /// Retrieves the URL of the currently active store.
        /// </summary>
        private async Task<string> GetCurrentSiteUrlAsync()
        {
            var store = await GetDefaultStoreAsync();

            return NormalizeSiteUrl(store?.Url);
        }

        /// <summary>
        /// Retrieves all published languages used for indexing.
        /// </summary>
        private async Task<IList<Language>> GetLanguagesAsync()
        {
            var languages = await _languageService.GetAllLanguagesAsync();

            return languages
                .Where(language => language != null && language.Published)
                .OrderBy(language => language.DisplayOrder)
                .ThenBy(language => language.Id)
                .ToList();
        }

        /// <summary>
        /// Retrieves and resolves a resource string using the current language.
        /// Optionally formats the string using provided arguments.
        /// </summary>
        private async Task<string> GetRawResourceAsync(string name, params object[] args)
        {
            var resource = await _localizationService.GetResourceAsync($"Plugin.Search.Elastic.{name}");

            if (args == null || args.Length == 0)
                return resource;

            try
            {
                return string.Format(resource, args);
            }
            catch (FormatException)
            {
                return resource + " Arguments: " + string.Join(", ", args);
            }
        }

        /// <summary>
        /// Safely checks whether an index with the given name exists in Elasticsearch.
        /// Returns null if the state cannot be determined.
        /// </summary>
        private async Task<bool?> IndexExistsSafeAsync(
            string indexName,
            CancellationToken cancellationToken)
        {
            var response = await _engine.SendAsync(
                EngineRequest.Head(indexName, EngineRequestKind.Admin),
                cancellationToken);

            if (response.IsSuccess)
                return true;

            if (response.StatusCode == (int)HttpStatusCode.NotFound)
                return false;

            return null;
        }

        /// <summary>
        /// Clears all cached entries created by this plugin.
        /// </summary>
        private async Task ClearCacheAsync()
        {
            Invalidate();

            try
            {
                await _staticCacheManager.RemoveByPrefixAsync(ElasticDefaults.CachePrefix);
            }
            catch (Exception ex)
            {
                if (_settings.showDebugInfo)
                    await _zendatraLogger.LogMessageAsync(
                        "Elasticsearch Nop.IndexManager ClearCache caught exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Logs an Elasticsearch or indexing-related error.
        /// Logging failures are silently ignored.
        /// </summary>
        private async Task LogElasticsearchAsync(
            EngineResponse? response,
            string message,
            System.Exception? exception = null)
        {
            if (response != null)
                message += " RESPONSE: " + SerializeResponse(response);

            try
            {
                await _logger.ErrorAsync(message, exception);
            }
            catch
            {
            }

            if (_settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync(
                    exception == null
                        ? message
                        : message + Environment.NewLine + exception);
        }

        /// <summary>
        /// Writes an error or warning to the log, at most once per interval for the given kind.
        /// Logging failures are silently ignored.
        /// </summary>
        private async Task LogThrottledAsync(
            System.Exception exception,
            string message,
            string kind,
            TimeSpan interval,
            bool isError)
        {
            if (_settings.showDebugInfo && exception != null)
                await _zendatraLogger.LogMessageAsync(message + Environment.NewLine + exception);

            if (!_settings.Enabled || !ShouldRunInterval(kind, interval))
                return;

            try
            {
                if (isError)
                    await _logger.ErrorAsync(message, exception);
                else
                    await _logger.WarningAsync(message, exception);
            }
            catch
            {
            }
        }

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> LastRunByKind = new(StringComparer.Ordinal);

        /// <summary>
        /// Describes a response in one line: the status and the engine's error, or the start of the body.
        /// </summary>
        private static string SerializeResponse(EngineResponse? response)
        {
            if (response == null)
                return "no response";

            var detail = string.IsNullOrEmpty(response.Error) ? response.Body ?? string.Empty : response.Error;
            return $"HTTP {response.StatusCode}: {(detail.Length > 500 ? detail[..500] : detail)}";
        }

        /// <summary>
        /// True at most once per interval for the given kind.
        /// </summary>
        private static bool ShouldRunInterval(string kind, TimeSpan interval)
        {
            var last = LastRunByKind.GetOrAdd(kind, DateTime.MinValue);
            return DateTime.UtcNow - last >= interval && LastRunByKind.TryUpdate(kind, DateTime.UtcNow, last);
        }
    }
}
