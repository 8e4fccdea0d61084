using ElasticStandIn;
using Microsoft.AspNetCore.Builder;

namespace MelveVo.Plugin.Search.Elastic.Tests;

/// <summary>
/// The Elasticsearch stand-in (stubs/Elastic) started in-process on a free loopback port for one test
/// class (use it as a class fixture) and stopped afterwards. <see cref="BaseUrl"/> is what the plug-in's
/// ServerUrls setting takes.
/// </summary>
public sealed class ElasticStandInFixture : IDisposable
{
    private readonly WebApplication _server = ElasticServer.Build(["--urls", "http://127.0.0.1:0"]);

    public ElasticStandInFixture()
    {
        _server.StartAsync().GetAwaiter().GetResult();
        BaseUrl = _server.Urls.Single() + "/";
    }

    public string BaseUrl { get; }

    public void Dispose()
    {
        _server.StopAsync().GetAwaiter().GetResult();
        _server.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
