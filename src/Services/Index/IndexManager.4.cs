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
        var deleteResponse = await SendRequestAsync(EngineRequest.Delete(indexName, EngineRequestKind.Admin), cancellationToken);
        if (!deleteResponse.IsSuccess && deleteResponse.StatusCode != (int)HttpStatusCode.NotFound)
        {
            await LogFailureAsync($"Failed to delete previous index '{indexName}'.", deleteResponse, null);
            return false;
        }

        var activeIndex = await _keyValueStore.GetAsync("IndexActiveName");
        if (string.Equals(activeIndex?.Trim(), indexName, StringComparison.Ordinal))
            await _keyValueStore.RemoveAsync("IndexActiveName");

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
        var response = await SendRequestAsync(EngineRequest.Get($"_alias/{alias}", kind), cancellationToken);

        if (response.StatusCode == (int)HttpStatusCode.NotFound)
            return (new List<string>(), response);
        if (!response.IsSuccess)
            return (null!, response);

        try
        {
            using var document = JsonDocument.Parse(response.Body ?? string.Empty);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return (null!, response);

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
        if (_indexBaseName == null)
        {
            var prefix = NormalizePrefix(_settings.IndexPrefix);
            var store = string.IsNullOrEmpty(prefix) ? await GetDefaultStoreAsync() : null;
            _indexBaseName = BuildIndexBaseName(store);
        }

        return $"{_indexBaseName}*";
    }

    private async Task<Store?> GetDefaultStoreAsync()
    {
        return _defaultStore ??= (await _storeService.GetAllStoresAsync())
            .OrderBy(static store => store.DisplayOrder)
            .ThenBy(static store => store.Id)
            .FirstOrDefault();
    }

    private string? _indexBaseName { get => _indexPrefix; set => _indexPrefix = value; }

    private Store? _defaultStore { get => _alwaysOnPublicStore; set => _alwaysOnPublicStore = value; }

    private IElasticStateStore _keyValueStore => _stateStore;

    private Task<EngineResponse> SendRequestAsync(EngineRequest request, CancellationToken cancellationToken)
        => _engine.SendAsync(request, cancellationToken);

    private Task LogFailureAsync(string message, EngineResponse response, Exception? exception)
        => LogElasticsearchAsync(response, message, exception);

    private static string NormalizePrefix(string? raw) => NormalizeIndexSuffix(raw);

    private string BuildIndexBaseName(Store? store) => ResolveIndexPrefix(store);

    private static List<string> FilterAliasIndices(List<string> names, string alias)
        => OrderGenerationNewestFirst(names.Where(IsValidConcreteIndexName), alias);
}
