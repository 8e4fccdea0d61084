/*
 * Declares the kinds of engine request and a client that sends requests and reads engine info,
 * optionally forcing a refresh. The client also exposes circuit and configuration flags and can
 * reset its connection.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Search.Elastic.Services.Engine;

public enum EngineRequestKind
{
    Search = 0,
    Autocomplete = 10,
    Bulk = 20,
    Admin = 30
}

public interface IEngineClient
{
    Task<EngineResponse> SendAsync(
        EngineRequest request,
        CancellationToken cancellationToken = default);

    Task<EngineInfo> GetInfoAsync(
        bool forceRefresh = false,
        CancellationToken cancellationToken = default);

    bool IsCircuitOpen { get; }

    bool IsConfigured { get; }

    void ResetConnection();
}
