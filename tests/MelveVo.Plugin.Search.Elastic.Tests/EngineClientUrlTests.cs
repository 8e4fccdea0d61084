using System.Text;
using MelveVo.Plugin.Search.Elastic.Services.Engine;

namespace MelveVo.Plugin.Search.Elastic.Tests;

public class EngineClientUrlTests
{
    [Fact]
    public void ParseServerUrlsKeepsHttpNodesNormalisedOnceAndDropsTheRest()
    {
        var urls = EngineClient.ParseServerUrls(
            "http://user:pw@es1:9200?x=1#f, https://es2/base;http://es1:9200/ \t\n es3:9200 ftp://es4 not-a-url");

        Assert.Equal(new[] { "http://es1:9200/", "https://es2/base/" }, urls.Select(u => u.AbsoluteUri));
        Assert.Empty(EngineClient.ParseServerUrls(" "));
    }

    [Fact]
    public void ResolveCloudIdBuildsTheDeploymentUrlOrRefuses()
    {
        static string Encode(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        Assert.Equal("https://abc.eu-west.example.io/", EngineClient.ResolveCloudId("shop:" + Encode("eu-west.example.io$abc$kb"))?.AbsoluteUri);
        Assert.Equal("https://abc.eu-west.example.io:9243/", EngineClient.ResolveCloudId(Encode("eu-west.example.io:9243$abc$kb").TrimEnd('=').Replace('+', '-').Replace('/', '_'))?.AbsoluteUri);
        Assert.Null(EngineClient.ResolveCloudId("shop:" + Encode("no-separator")));
        Assert.Null(EngineClient.ResolveCloudId("shop:" + Encode("host:99999$abc")));
        Assert.Null(EngineClient.ResolveCloudId("shop:%%%"));
        Assert.Null(EngineClient.ResolveCloudId(""));
    }
}
