/*
 * Deletes indices and resolves which concrete indices an alias points at. DeleteIndexAsync removes
 * one index and clears the stored active-index entry when that entry named it.
 * GetAliasIndicesAsync turns an _alias response into valid index names, newest generation first,
 * and separates "alias absent" from "lookup failed". GetIndexPatternAsync and GetDefaultStoreAsync
 * fill the _indexPrefix and _defaultStore fields shared with the rest of the class on first use,
 * and later calls reuse them.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Search.Elastic.Services.Index;

public partial class IndexManager
{
    public async Task<bool> DeleteIndexAsync(string indexName, CancellationToken cancellationToken = default)
    {
        var deleteResponse = await _engine.SendAsync(EngineRequest.Delete(indexName, EngineRequestKind.Admin), cancellationToken);
        // A 404 counts as success, since the index is already gone, and the state cleanup below
        // still runs.
        if (!deleteResponse.IsSuccess && deleteResponse.StatusCode != (int)HttpStatusCode.NotFound)
        {
            await LogElasticsearchAsync(deleteResponse, $"Failed to delete previous index '{indexName}'.", null);
            return false;
        }

        // The stored value is trimmed and compared ordinally, so surrounding whitespace does not
        // keep a stale entry.
        var activeIndex = await _stateStore.GetAsync("IndexActiveName");
        if (string.Equals(activeIndex?.Trim(), indexName, StringComparison.Ordinal))
            await _stateStore.RemoveAsync("IndexActiveName");

        if (_settings.showDebugInfo)
            await _zendatraLogger.LogMessageAsync($"Index '{indexName}' deleted.");

        return true;
    }

    /// <summary>
    /// Resolves every concrete index behind an alias.
    /// </summary>
    private async Task<(IList<string> Indices, EngineResponse Response)> GetAliasIndicesAsync(
        string alias,
        EngineRequestKind kind,
        CancellationToken cancellationToken = default)
    {
        var response = await _engine.SendAsync(EngineRequest.Get($"_alias/{alias}", kind), cancellationToken);

        // There are three outcomes: an empty list means the alias does not exist, null means the
        // engine failed or the body was unusable, and a non-empty list holds the resolved indices.
        if (response.StatusCode == (int)HttpStatusCode.NotFound)
            return (new List<string>(), response);
        if (!response.IsSuccess)
            return (null!, response);

        try
        {
            using var document = JsonDocument.Parse(response.Body ?? string.Empty);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return (null!, response);

            // The _alias response is an object keyed by index name, so its top-level property
            // names are the indices.
            var names = document.RootElement.EnumerateObject().Select(static property => property.Name).ToList();

            return (FilterAliasIndices(names, alias), response);
        }
        catch (JsonException)
        {
            return (null!, response);
        }
    }

    private async Task<string?> GetIndexPatternAsync(CancellationToken cancellationToken = default)
    {
        // The prefix is resolved once per instance; the default store is loaded only when the
        // configured prefix normalizes to an empty string.
        if (_indexPrefix == null)
        {
            var prefix = NormalizeIndexSuffix(_settings.IndexPrefix);
            var store = string.IsNullOrEmpty(prefix) ? await GetDefaultStoreAsync() : null;
            _indexPrefix = ResolveIndexPrefix(store);
        }

        // Generation names begin with the alias, which is this prefix, so the trailing * matches
        // every generation of it.
        return $"{_indexPrefix}*";
    }

    private async Task<Store?> GetDefaultStoreAsync()
    {
        return _defaultStore ??= (await _storeService.GetAllStoresAsync())
            .OrderBy(static store => store.DisplayOrder)
            .ThenBy(static store => store.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Names that break the concrete-index naming rules are dropped before ordering.
    /// </summary>
    private static List<string> FilterAliasIndices(List<string> names, string alias)
        => OrderGenerationsNewestFirst(names.Where(IsValidConcreteIndexName), alias);
}
