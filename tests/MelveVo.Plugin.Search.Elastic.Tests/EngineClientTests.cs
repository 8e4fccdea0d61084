/*
 * Tests the engine client's version probe, its circuit breaker and how it reports errors returned
 * by the engine. CreateClient builds a separate container for each client, with an encryption
 * service and a logger that do nothing, so every client has its own CircuitBreaker and connection
 * pool. One test points the client at a loopback port where nothing is listening. The others use
 * the engine started by ElasticStandInFixture.
 */
using System.Net;
using System.Net.Sockets;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Logging;
using Nop.Services.Security;

namespace MelveVo.Plugin.Search.Elastic.Tests;

public class EngineClientTests : IClassFixture<ElasticStandInFixture>
{
    private readonly ElasticStandInFixture _engine;

    public EngineClientTests(ElasticStandInFixture engine)
    {
        _engine = engine;
    }

    /// <summary>The engine client as the plug-in's startup registers it, pointed at <paramref name="serverUrls"/>.</summary>
    private static IEngineClient CreateClient(string serverUrls)
    {
        var services = new ServiceCollection();
        // Each call builds a new collection, so failures counted by the singleton CircuitBreaker
        // in one test never carry over to another.
        services.AddSingleton(new ElasticSearchSettings { ServerUrls = serverUrls });
        services.AddSingleton<IEncryptionService, UnusedEncryption>();
        services.AddSingleton<ILogger, SilentLog>();
        services.AddSingleton<EngineConnectionPool>();
        services.AddSingleton<CircuitBreaker>();
        services.AddScoped<IEngineClient, EngineClient>();
        services.AddScoped(_ => new ZENDATRALogger(true));
        return services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IEngineClient>();
    }

    /// <summary>
    /// Posts a body to products/_search as an EngineRequestKind.Search request, the kind whose
    /// failures the circuit test below counts.
    /// </summary>
    private static EngineRequest Search(string body) =>
        EngineRequest.Post("products/_search", body, EngineRequestKind.Search);

    [Fact]
    public async Task ProbeReportsTheEngineAsSupportedElasticsearch8()
    {
        var info = await CreateClient(_engine.BaseUrl).GetInfoAsync(forceRefresh: true);

        Assert.True(info.Reachable);
        Assert.True(info.IsSupported, info.Message);
        Assert.Equal(EngineDistribution.Elasticsearch, info.Distribution);
        Assert.Equal(8, info.Major);
        Assert.StartsWith("Elasticsearch 8.", info.Message);
    }

    [Fact]
    public async Task UnreachableEngineIsReportedAndRepeatedSearchFailuresOpenTheCircuit()
    {
        // Binding to port 0 takes a free port from the system. Stopping the listener right away
        // leaves that port with nothing accepting connections.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var client = CreateClient($"http://127.0.0.1:{port}/");

        var info = await client.GetInfoAsync(forceRefresh: true);
        Assert.False(info.Reachable);
        Assert.False(info.IsSupported);
        Assert.StartsWith("Engine unreachable", info.Message);

        // The loop runs FailureThreshold - 1 times, and each transport error leaves the circuit
        // closed. With a threshold of 3, attempts 1 and 2 keep it closed and the third call below
        // opens it.
        for (var failure = 1; failure < CircuitBreaker.FailureThreshold; failure++)
        {
            Assert.True((await client.SendAsync(Search("{}"))).IsTransportError);
            Assert.False(client.IsCircuitOpen);
        }
        await client.SendAsync(Search("{}"));
        Assert.True(client.IsCircuitOpen);

        // While the circuit is open, a request returns CircuitOpenError as its error.
        var refused = await client.SendAsync(Search("{}"));
        Assert.Equal(EngineClient.CircuitOpenError, refused.Error);
    }

    [Fact]
    public async Task RefusedQueriesCarryTheEngineErrorAndLeaveTheCircuitClosed()
    {
        var client = CreateClient(_engine.BaseUrl);
        var created = await client.SendAsync(EngineRequest.Put("products", "{}"));
        Assert.True(created.IsSuccess, created.Error);

        EngineResponse response = null;
        // Sends one more bad query than the failure threshold, which would be enough to open the
        // circuit if engine refusals were counted.
        for (var attempt = 0; attempt < CircuitBreaker.FailureThreshold + 1; attempt++)
            response = await client.SendAsync(Search("{\"query\":{\"term\":{\"\":true}}}"));

        // An HTTP 400 is not a transport error. Its error text joins the engine's error type and
        // reason, and the circuit stays closed.
        Assert.Equal(400, response.StatusCode);
        Assert.False(response.IsTransportError);
        Assert.Equal("illegal_argument_exception: field name is null or empty", response.Error);
        Assert.False(client.IsCircuitOpen);
    }

    /// <summary>
    /// Both methods throw NotSupportedException, so any path in these tests that reached encryption
    /// would fail.
    /// </summary>
    private sealed class UnusedEncryption : IEncryptionService
    {
        public string EncryptText(string plainText, string encryptionPrivateKey = "") => throw new NotSupportedException();

        public string DecryptText(string cipherText, string encryptionPrivateKey = "") => throw new NotSupportedException();
    }

    /// <summary>
    /// Discards every message and completes at once.
    /// </summary>
    private sealed class SilentLog : ILogger
    {
        public Task InformationAsync(string message, Exception exception = null) => Task.CompletedTask;

        public Task WarningAsync(string message, Exception exception = null) => Task.CompletedTask;

        public Task ErrorAsync(string message, Exception exception = null, Nop.Core.Domain.Customers.Customer customer = null) => Task.CompletedTask;
    }
}
