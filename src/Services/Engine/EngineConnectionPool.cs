using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Search.Elastic.Services.Engine;

/// <summary>
/// Pools engine connections keyed by their config fingerprint. Each pooled connection owns its
/// HTTP handler, so keep-alive and connection reuse work across requests. The pool holds a
/// bounded number of entries; the least recently used ones are retired and disposed after a
/// grace period.
/// </summary>
public class EngineConnectionPool : IDisposable
{
    /// <summary>
    /// Timeout for establishing a TCP connection to an engine node.
    /// </summary>
    public const int ConnectTimeoutSeconds = 3;

    /// <summary>
    /// Maximum number of pooled connections; beyond it the least recently used are retired.
    /// </summary>
    const int MaxPooledConnections = 8;

    /// <summary>
    /// How long a retired connection stays alive before it is disposed, so requests already
    /// in flight on it can finish.
    /// </summary>
    static readonly TimeSpan RetiredDisposeDelay = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Fingerprint -> pooled connection.
    /// </summary>
    readonly ConcurrentDictionary<string, EngineConnection> connections =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Serialises creation; every other path goes through the concurrent dictionary.
    /// </summary>
    readonly object creationLock = new();

    /// <summary>
    /// Set by Dispose() so a Get* call that arrives after teardown doesn't resurrect the pool.
    /// Guarded by creationLock.
    /// </summary>
    bool disposed;

    /// <summary>
    /// Builds a pooled connection from already-computed options. Never throws - bad options
    /// come back as a connection carrying the error, so callers keep one failure convention.
    /// </summary>
    /// <param name="key">Cache key of the connection.</param>
    /// <param name="options">Resolved connection options, or <c>null</c> to produce an error connection.</param>
    /// <returns>The connection, or an error connection.</returns>
    static EngineConnection BuildConnection(string key, EngineConnectionOptions options)
    {
        if (options is null)
        {
            return EngineConnection.ForError(key, "Unknown engine configuration.");
        }
        if (!string.IsNullOrEmpty(options.Error))
        {
            return EngineConnection.ForError(key, options.Error);
        }
        List<Uri> nodes = options.Nodes?.Where(node => node is not null).ToList() ?? [];
        if (nodes.Count == 0)
        {
            return EngineConnection.ForError(key, "No engine node is configured.");
        }
        string fingerprint = null;
        if (!string.IsNullOrWhiteSpace(options.CertificateFingerprint))
        {
            fingerprint = NormalizeFingerprint(options.CertificateFingerprint);
            if (fingerprint is null)
            {
                return EngineConnection.ForError(key, "CertificateFingerprint is not a valid SHA-256 thumbprint.");
            }
        }
        X509Certificate2Collection caCertificates = null;
        if (!string.IsNullOrWhiteSpace(options.CaCertificatePem))
        {
            caCertificates = ParsePem(options.CaCertificatePem, out string pemError);
            if (caCertificates is null)
            {
                return EngineConnection.ForError(key, pemError);
            }
        }
        EngineConnection connection = new(key, nodes, fingerprint, caCertificates, null);
        HttpClient httpClient;
        try
        {
            SocketsHttpHandler handler = new()
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                MaxConnectionsPerServer = 50,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                ConnectTimeout = TimeSpan.FromSeconds(ConnectTimeoutSeconds),
                AllowAutoRedirect = false,
                UseCookies = false,
                ConnectCallback = connection.ConnectToNodeAsync,
                SslOptions = new SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = new RemoteCertificateValidationCallback(connection.ValidateCertificate)
                }
            };
            // No client-level timeout; requests are bounded by their own cancellation.
            httpClient = new HttpClient(handler, true)
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));
            if (!string.IsNullOrEmpty(options.AuthorizationScheme))
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                    options.AuthorizationScheme, options.AuthorizationParameter);
            }
            connection.Client = httpClient;
            return connection;
        }
        catch (Exception ex)
        {
            connection.Dispose();
            return EngineConnection.ForError(key, "Engine HTTP client setup failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Normalises a fingerprint the operator typed as a colon/dash/space separated thumbprint,
    /// optionally with an algorithm prefix ending in '=', to a comparable uppercase string.
    /// Invalid input yields <see langword="null"/>.
    /// </summary>
    /// <param name="fingerprint">Operator-supplied thumbprint text; may include colons, dashes, spaces or an algorithm prefix.</param>
    /// <returns>64 uppercase hex characters, or <c>null</c> when it isn't a SHA-256 fingerprint.</returns>
    static string NormalizeFingerprint(string fingerprint)
    {
        int equals = fingerprint.LastIndexOf('=');
        if (equals >= 0)
        {
            fingerprint = fingerprint[(equals + 1)..];
        }
        StringBuilder hex = new(64);
        foreach (char c in fingerprint)
        {
            if (c == ':' || c == '-' || char.IsWhiteSpace(c))
            {
                continue;
            }
            if (!Uri.IsHexDigit(c))
            {
                return null;
            }
            hex.Append(char.ToUpperInvariant(c));
        }
        return hex.Length == 64 ? hex.ToString() : null;
    }

    /// <summary>
    /// Parses a PEM bundle (one or more certificates) for use as additional roots. Bare base64
    /// without PEM markers is wrapped as a single certificate.
    /// </summary>
    /// <param name="pem">PEM text or bare base64 certificate data.</param>
    /// <param name="error">Receives a diagnostic message only when the input is unusable.</param>
    /// <returns>The parsed collection, or <c>null</c> with <paramref name="error"/> set on malformed input.</returns>
    static X509Certificate2Collection ParsePem(string pem, out string error)
    {
        error = null;
        string chain = pem.Trim();
        if (chain.IndexOf("-----BEGIN", StringComparison.Ordinal) < 0)
        {
            chain = "-----BEGIN CERTIFICATE-----\n" + chain + "\n-----END CERTIFICATE-----";
        }
        X509Certificate2Collection certificates = new();
        try
        {
            certificates.ImportFromPem(chain);
        }
        catch (Exception ex)
        {
            error = "CaCertificatePem is not valid PEM: " + ex.Message;
            return null;
        }
        if (certificates.Count == 0)
        {
            error = "CaCertificatePem contained no certificate.";
            return null;
        }
        return certificates;
    }

    /// <summary>
    /// Retires the least recently used connections until the pool is within
    /// <see cref="MaxPooledConnections"/>. Called under the creation lock.
    /// </summary>
    void TrimToCapacity()
    {
        while (connections.Count > MaxPooledConnections)
        {
            EngineConnection oldest = connections.Values
                .OrderBy(connection => connection.LastUsedTicks)
                .First();
            if (!connections.TryRemove(oldest.Key, out EngineConnection removed))
            {
                break;
            }
            RetireConnection(removed);
        }
    }

    /// <summary>
    /// Schedules disposal of a connection that has left the pool without waiting for it.
    /// </summary>
    /// <param name="connection">The connection to dispose later.</param>
    static void RetireConnection(EngineConnection connection)
    {
        _ = DisposeAfterDelayAsync(connection);
    }

    /// <summary>
    /// Disposes a retired connection after <see cref="RetiredDisposeDelay"/>, so requests issued
    /// before it left the pool can still complete.
    /// </summary>
    /// <param name="connection">The retired connection.</param>
    /// <returns>A task that completes once the connection is disposed.</returns>
    static async Task DisposeAfterDelayAsync(EngineConnection connection)
    {
        await Task.Delay(RetiredDisposeDelay).ConfigureAwait(false);
        connection.Dispose();
    }

    /// <summary>
    /// Returns the pooled connection for the key, building it on first use. A null key folds
    /// onto the empty string. Every returned entry is touched so the least recently used ones
    /// are retired first when the pool grows beyond its capacity. After Dispose() a call gets
    /// an error connection rather than a resurrected pool.
    /// </summary>
    /// <param name="connectionKey">Cache key identifying the engine's config; <c>null</c> is folded to the empty string.</param>
    /// <param name="optionsFactory">Deferred factory that builds the options; only invoked on a cache miss (any thrown exception becomes an error connection).</param>
    /// <returns>The (possibly newly built) pooled connection.</returns>
    public EngineConnection GetConnection(
        string connectionKey, Func<EngineConnectionOptions> optionsFactory)
    {
        connectionKey ??= string.Empty;
        if (connections.TryGetValue(connectionKey, out EngineConnection existing))
        {
            existing.Touch();
            return existing;
        }
        lock (creationLock)
        {
            if (connections.TryGetValue(connectionKey, out existing))
            {
                existing.Touch();
                return existing;
            }
            if (disposed)
            {
                return EngineConnection.ForError(connectionKey, "The connection pool has been disposed.");
            }
            EngineConnectionOptions options;
            try
            {
                options = optionsFactory?.Invoke();
            }
            catch (Exception ex)
            {
                options = new EngineConnectionOptions { Error = "Connection options could not be built: " + ex.Message };
            }
            existing = BuildConnection(connectionKey, options);
            existing.Touch();
            connections[connectionKey] = existing;
            TrimToCapacity();
            return existing;
        }
    }

    /// <summary>
    /// Empties the pool (e.g. after the configuration changed). Removed connections are disposed
    /// after a grace period, so requests already in flight keep working.
    /// </summary>
    public void Reset()
    {
        List<EngineConnection> removed;
        lock (creationLock)
        {
            removed = connections.Values.ToList();
            connections.Clear();
        }
        foreach (EngineConnection connection in removed)
        {
            RetireConnection(connection);
        }
    }

    /// <summary>
    /// Clears the pool, marks it disposed and disposes every pooled connection. After this,
    /// GetConnection returns only error connections.
    /// </summary>
    public void Dispose()
    {
        List<EngineConnection> removed;
        lock (creationLock)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            removed = connections.Values.ToList();
            connections.Clear();
        }

        foreach (EngineConnection connection in removed)
        {
            connection.Dispose();
        }
    }
}
