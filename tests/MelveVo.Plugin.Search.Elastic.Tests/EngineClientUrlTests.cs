/*
 * Unit tests, without a running engine, of the engine client's static address helpers and of
 * certificate checking on an EngineConnection. ParseServerUrls turns a free-form server list into
 * distinct http or https node addresses. ResolveCloudId turns a base64 cloud id into an https
 * deployment address or returns null. ValidateCertificate accepts a chain error from the
 * configured authority but not a host-name mismatch.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MelveVo.Plugin.Search.Elastic.Services.Engine;

namespace MelveVo.Plugin.Search.Elastic.Tests;

public class EngineClientUrlTests
{
    [Fact]
    public void ParseServerUrlsKeepsHttpNodesNormalisedOnceAndDropsTheRest()
    {
        // Entries are split on commas, semicolons and whitespace. User info, query and fragment
        // are stripped and a trailing slash is added. The repeated es1 node is kept once, and
        // es3:9200, the ftp entry and not-a-url are dropped.
        var urls = EngineClient.ParseServerUrls(
            "http://user:pw@es1:9200?x=1#f, https://es2/base;http://es1:9200/ \t\n es3:9200 ftp://es4 not-a-url");

        Assert.Equal(new[] { "http://es1:9200/", "https://es2/base/" }, urls.Select(u => u.AbsoluteUri));
        // A list holding only whitespace yields no nodes.
        Assert.Empty(EngineClient.ParseServerUrls(" "));
    }

    [Fact]
    public void ResolveCloudIdBuildsTheDeploymentUrlOrRefuses()
    {
        static string Encode(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        Assert.Equal("https://abc.eu-west.example.io/", EngineClient.ResolveCloudId("shop:" + Encode("eu-west.example.io$abc$kb"))?.AbsoluteUri);
        // The same form without the prefix, in URL-safe base64 with no padding, also decodes, and
        // a port on the host part is kept as 9243.
        Assert.Equal("https://abc.eu-west.example.io:9243/", EngineClient.ResolveCloudId(Encode("eu-west.example.io:9243$abc$kb").TrimEnd('=').Replace('+', '-').Replace('/', '_'))?.AbsoluteUri);
        // Each of these gives null: no $ separator, port 99999 out of range, text that is not
        // base64, and empty input.
        Assert.Null(EngineClient.ResolveCloudId("shop:" + Encode("no-separator")));
        Assert.Null(EngineClient.ResolveCloudId("shop:" + Encode("host:99999$abc")));
        Assert.Null(EngineClient.ResolveCloudId("shop:%%%"));
        Assert.Null(EngineClient.ResolveCloudId(""));
    }

    [Fact]
    public void ACertificateFromTheConfiguredAuthorityIsTrustedOnlyForTheEnginesOwnName()
    {
        using var authorityKey = ECDsa.Create();
        var authorityRequest = new CertificateRequest("CN=Shop CA", authorityKey, HashAlgorithmName.SHA256);
        authorityRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var authority = authorityRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using var engineKey = ECDsa.Create();
        using var engineCertificate = new CertificateRequest("CN=other.example", engineKey, HashAlgorithmName.SHA256)
            .Create(authority, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1), [1, 2, 3, 4]);
        using var connection = new EngineConnection("es", [new Uri("https://es.example:9200/")], null, new X509Certificate2Collection(authority), null);

        // A chain error alone is accepted, because the certificate chains to the configured
        // authority.
        Assert.True(connection.ValidateCertificate(null, engineCertificate, null, SslPolicyErrors.RemoteCertificateChainErrors));
        // When a name mismatch is added the certificate is refused, and the reason is kept in
        // LastCertificateError.
        Assert.False(connection.ValidateCertificate(null, engineCertificate, null,
            SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch));
        Assert.Contains("does not match the endpoint host", connection.LastCertificateError);
    }
}
