/*
 * Logging helpers and chunked loaders shared by the queue processor. Debug output reaches the
 * separate logger only while showDebugInfo is on. Errors reach the main log when ShouldLogAsError
 * allows it for the given kind. The loaders read keys in chunks of 500 and merge the chunks into
 * one dictionary or lookup.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using Nop.Core.Domain.Localization;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class QueueProcessor : IQueueProcessor
{
    private async Task LogDebugInfoAsync(string message)
    {
        if (_elasticSearchSettings.showDebugInfo)
        {
            await _zendatraLogger.LogMessageAsync("Elastic_Debug: " + message);
        }
    }

    /// <summary>
    /// Any exception raised while logging is swallowed, so a failing log write cannot fail the
    /// queue run.
    /// </summary>
    private async Task LogDebugErrorAsync(string message, Exception exception, string kind)
    {
        try
        {
            await LogDebugInfoAsync($"{message}{Environment.NewLine}{exception}");

            if (ShouldLogAsError(kind))
            {
                await _logger.ErrorAsync($"{PluginLog.SystemName} {message}", exception);
            }
        }
        catch
        {
            // Debug logging must never break queue processing.
        }
    }

    private async Task<ILookup<int, (int LanguageId, string LocaleValue)>> LoadLocalizedPropertiesAsync(string localeKeyGroup, IList<int> entityIds)
    {
        var properties = new List<(int Id, int EntityId, int LanguageId, string LocaleValue)>();

        foreach (var chunk in entityIds.Chunk(500))
        {
            var chunkProperties = await _localizedPropertyRepository.Table
                .Where(property => property.LocaleKeyGroup == localeKeyGroup && property.LocaleKey == NameLocaleKey && chunk.Contains(property.EntityId))
                .Select(property => new { property.Id, property.EntityId, property.LanguageId, property.LocaleValue })
                .ToListAsync();

            properties.AddRange(chunkProperties
                .Select(property => (property.Id, property.EntityId, property.LanguageId, property.LocaleValue)));
        }

        // Empty values are dropped, and per entity and language only the row with the lowest Id is
        // kept. For example, two names for one language in rows 7 and 9 keep the value from row 7.
        return properties
            .Where(property => !string.IsNullOrEmpty(property.LocaleValue))
            .GroupBy(property => (property.EntityId, property.LanguageId))
            .Select(group => group.OrderBy(property => property.Id).First())
            .OrderBy(property => property.EntityId)
            .ThenBy(property => property.LanguageId)
            .ToLookup(property => property.EntityId, property => (property.LanguageId, property.LocaleValue));
    }

    private static async Task<ILookup<int, int>> LoadLookupAsync(IEnumerable<int> keys, Func<int[], Task<IEnumerable<KeyValuePair<int, int>>>> loadChunkAsync)
    {
        var values = new List<KeyValuePair<int, int>>();

        // Non-positive keys are skipped and duplicates removed before chunking, so the loader
        // never receives 0 or the same key twice.
        foreach (var chunk in keys.Where(key => key > 0).Distinct().Chunk(500))
        {
            values.AddRange(await loadChunkAsync(chunk));
        }

        return values.ToLookup(pair => pair.Key, pair => pair.Value);
    }

    private async Task<Dictionary<string, string>> LoadStateValuesAsync(IList<string> keys)
    {
        // Keys compare without case. If stored keys differ only in case, the last one read
        // overwrites the earlier.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var chunk in keys.Chunk(500))
        {
            var chunkValues = await _stateRepository.Table
                .Where(state => chunk.Contains(state.Key))
                .Select(state => new { state.Key, state.Value })
                .ToListAsync();

            foreach (var value in chunkValues)
            {
                values[value.Key] = value.Value;
            }
        }

        return values;
    }

}
