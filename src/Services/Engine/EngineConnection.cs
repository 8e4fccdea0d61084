using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MelveVo.Plugin.Search.Elastic.Services.Engine;

/// <summary>
/// A configured set of engine nodes with its HTTP client, node rotation, cached engine details
/// and the certificate policy applied to its TLS connections.
/// </summary>
public class EngineConnection : IDisposable
{
    /// <summary>
    /// How long a node that refused a connection or timed out is skipped.
    /// </summary>
    private const long DeadNodeCooldownMs = 30_000;

    private readonly long[] deadNodesUntil;

    //Pinned SHA-256 fingerprint (hex) of either the engine's own certificate or an authority on its chain.
    private readonly string certificateFingerprint;

    //Custom trust roots; owned by this connection and disposed with it.
    private readonly X509Certificate2Collection caCertificates;

    private EngineInfoSnapshot infoSnapshot;
    private volatile string lastCertificateError;
    private long lastUsedTicks;
    private int disposed;

    // Round-robin cursor over the nodes.
    private volatile int currentNode = -1;

    internal EngineConnection(
        string key,
        IList<Uri> nodes,
        string certificateFingerprint,
        X509Certificate2Collection caCertificates,
        string error)
    {
        Key = key;
        Nodes = (nodes ?? new List<Uri>()).ToList().AsReadOnly();
        Error = error;
        deadNodesUntil = new long[Nodes.Count];
        this.certificateFingerprint = certificateFingerprint;
        this.caCertificates = caCertificates;
    }

    public string Key { get; }
    public IReadOnlyList<Uri> Nodes { get; }
    public string Error { get; }

    public HttpClient Client { get; internal set; }
    public string LastCertificateError => Volatile.Read(ref lastCertificateError);

    internal long LastUsedTicks => Interlocked.Read(ref lastUsedTicks);

    /// <summary>A connection without nodes that only reports why it could not be set up.</summary>
    internal static EngineConnection ForError(string key, string error)
    {
        return new EngineConnection(key, null, null, null,
            string.IsNullOrEmpty(error) ? "connection is not configured" : error);
    }

    /// <summary>Index of the node the next request should start from, rotating across the list.</summary>
    public int SelectNode()
    {
        int count = Nodes.Count;
        if (count <= 1)
        {
            return 0;
        }

        int start = (int)((uint)Interlocked.Increment(ref currentNode) % (uint)count);
        long now = Environment.TickCount64;
        for (int i = 0; i < count; i++)
        {
            int index = (start + i) % count;
            if (Volatile.Read(ref deadNodesUntil[index]) <= now)
            {
                return index;
            }
        }

        // Every node is cooling down — start anyway, the rotation above spreads the load.
        return start;
    }

    /// <summary>Index of the next node after <paramref name="current"/>, skipping dead ones.</summary>
    public int NextNode(int current)
    {
        int count = Nodes.Count;
        if (count <= 1)
        {
            return 0;
        }

        long now = Environment.TickCount64;
        for (int i = 1; i < count; i++)
        {
            int index = (current + i) % count;
            if (Volatile.Read(ref deadNodesUntil[index]) <= now)
            {
                return index;
            }
        }

        return (current + 1) % count;
    }

    /// <summary>
    /// Skips a node for a while and steers subsequent calls to the next one.
    /// One-node scopes are never marked.
    /// </summary>
    public void MarkNodeDead(int index)
    {
        if (Nodes.Count > 1 && index >= 0 && index < Nodes.Count)
        {
            Volatile.Write(ref deadNodesUntil[index], Environment.TickCount64 + DeadNodeCooldownMs);
        }
    }

    /// <summary>Re-admits a node that just served a request, ending any cooldown.</summary>
    public void MarkNodeAlive(int index)
    {
        if (index >= 0 && index < Nodes.Count && Volatile.Read(ref deadNodesUntil[index]) != 0)
        {
            Volatile.Write(ref deadNodesUntil[index], 0);
        }
    }

    /// <summary>Marks every node matching the endpoint a connection attempt failed on.</summary>
    private void MarkEndpointDead(DnsEndPoint endPoint)
    {
        if (endPoint == null || Nodes.Count <= 1)
        {
            return;
        }

        string host = endPoint.Host?.Trim('[', ']');
        for (int i = 0; i < Nodes.Count; i++)
        {
            if (Nodes[i].Port == endPoint.Port
                && string.Equals(Nodes[i].IdnHost.Trim('[', ']'), host, StringComparison.OrdinalIgnoreCase))
            {
                MarkNodeDead(i);
            }
        }
    }

    /// <summary>True when the cached details are still worth reporting rather than re-measuring.</summary>
    public bool TryGetInfo(out EngineInfo info)
    {
        EngineInfoSnapshot snapshot = Volatile.Read(ref infoSnapshot);
        if (snapshot != null && Environment.TickCount64 < snapshot.ExpiresAt)
        {
            info = CloneInfo(snapshot.Info);
            return true;
        }

        info = null;
        return false;
    }

    public void SetInfo(EngineInfo info, TimeSpan lifetime)
    {
        if (info == null)
        {
            return;
        }

        Volatile.Write(
            ref infoSnapshot,
            new EngineInfoSnapshot(CloneInfo(info), Environment.TickCount64 + (long)lifetime.TotalMilliseconds));
    }

    /// <summary>
    /// Forgets the cached details only — the handle stays valid.
    /// </summary>
    public void ClearInfo()
    {
        Volatile.Write(ref infoSnapshot, null);
    }

    internal void Touch()
    {
        Interlocked.Exchange(ref lastUsedTicks, Environment.TickCount64);
    }

    public void Dispose()
    {
        // Dispose is at-most-once.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        try
        {
            Client?.Dispose();
        }
        catch
        {
            // Disposal failures are ignored.
        }

        if (caCertificates == null)
        {
            return;
        }

        foreach (X509Certificate2 cert in caCertificates)
        {
            cert.Dispose();
        }
    }

    /// <summary>
    /// Copies the details so callers cannot change the cached instance.
    /// </summary>
    private static EngineInfo CloneInfo(EngineInfo source)
    {
        return new EngineInfo
        {
            Distribution = source.Distribution,
            Version = source.Version,
            Major = source.Major,
            Minor = source.Minor,
            BuildFlavor = source.BuildFlavor,
            ClusterName = source.ClusterName,
            Reachable = source.Reachable,
            IsSupported = source.IsSupported,
            Message = source.Message,
            ElapsedMs = source.ElapsedMs
        };
    }

    private sealed class EngineInfoSnapshot
    {
        public EngineInfoSnapshot(EngineInfo info, long expiresAt)
        {
            Info = info;
            ExpiresAt = expiresAt;
        }

        public EngineInfo Info { get; }
        public long ExpiresAt { get; }
    }

    private sealed class CertificateCandidate(X509Certificate2 certificate, string fingerprint)
    {
        public X509Certificate2 Certificate { get; } = certificate;
        public string Fingerprint { get; } = fingerprint;
    }

    private static string ComputeFingerprint(X509Certificate2 certificate)
    {
        return Convert.ToHexString(SHA256.HashData(certificate.RawData));
    }

    /// <summary>
    /// Formats a hex fingerprint as colon-separated byte pairs.
    /// </summary>
    private static string GroupFingerprint(string fingerprint)
    {
        var builder = new System.Text.StringBuilder(fingerprint.Length * 3 / 2);
        for (int i = 0; i < fingerprint.Length; i += 2)
        {
            if (i > 0)
            {
                builder.Append(':');
            }

            builder.Append(fingerprint, i, Math.Min(2, fingerprint.Length - i));
        }

        return builder.ToString();
    }

    /// <summary>
    /// The certificates of the presented chain and its extra store, without the leaf and
    /// without duplicates by fingerprint.
    /// </summary>
    private static IList<CertificateCandidate> BuildCandidates(string leafFingerprint, X509Chain chain)
    {
        var candidates = new List<CertificateCandidate>();
        if (chain == null)
        {
            return candidates;
        }

        foreach (X509ChainElement element in chain.ChainElements)
        {
            AddCandidate(element.Certificate, leafFingerprint, candidates);
        }

        foreach (X509Certificate2 certificate in chain.ChainPolicy.ExtraStore)
        {
            AddCandidate(certificate, leafFingerprint, candidates);
        }

        return candidates;
    }

    private static void AddCandidate(X509Certificate2 certificate, string leafFingerprint,
        List<CertificateCandidate> candidates)
    {
        if (certificate == null)
        {
            return;
        }

        string hash = ComputeFingerprint(certificate);
        if (hash == leafFingerprint || candidates.Any(item => item.Fingerprint == hash))
        {
            return;
        }

        candidates.Add(new CertificateCandidate(certificate, hash));
    }

    /// <summary>Verifies the certificate against the given roots, using the presented chain as intermediates.</summary>
    private static bool TryBuildChain(X509Certificate2 certificate, X509Certificate2Collection roots,
        IList<CertificateCandidate> chain, SslPolicyErrors errors, out string reason)
    {
        reason = null;

        // A name mismatch cannot be cured by custom roots.
        if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
        {
            reason = "subject alternative name does not match the endpoint host";
            return false;
        }

        using var chainCheck = new X509Chain();
        chainCheck.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chainCheck.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chainCheck.ChainPolicy.DisableCertificateDownloads = true;
        chainCheck.ChainPolicy.CustomTrustStore.AddRange(roots);
        chainCheck.ChainPolicy.ExtraStore.AddRange(roots);
        foreach (var candidate in chain)
        {
            chainCheck.ChainPolicy.ExtraStore.Add(candidate.Certificate);
        }

        if (chainCheck.Build(certificate))
        {
            return true;
        }

        reason = string.Join("; ", chainCheck.ChainStatus.Select(status => status.Status.ToString()).Distinct());
        if (string.IsNullOrEmpty(reason))
        {
            reason = "self-signed";
        }

        return false;
    }

    /// <summary>Checks the engine's certificate against the pinned fingerprint or the custom roots.</summary>
    private bool IsCertificateTrusted(X509Certificate certificate, X509Chain chain,
        SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None)
        {
            return true;
        }

        X509Certificate2 leafCertificate = null;
        bool ownsCertificate = false;

        try
        {
            if (certificate == null || (errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
            {
                SetLastCertificateError("engine did not present a certificate");
                return false;
            }

            leafCertificate = certificate as X509Certificate2;
            if (leafCertificate == null)
            {
                leafCertificate = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
                ownsCertificate = true;
            }

            string fingerprint = ComputeFingerprint(leafCertificate);
            IList<CertificateCandidate> presentedChain = BuildCandidates(fingerprint, chain);

            if (certificateFingerprint != null)
            {
                //The leaf itself is the pinned certificate.
                if (fingerprint == certificateFingerprint)
                {
                    return true;
                }

                foreach (CertificateCandidate authority in presentedChain)
                {
                    if (authority.Fingerprint != certificateFingerprint)
                    {
                        continue;
                    }

                    if (TryBuildChain(leafCertificate, [authority.Certificate], presentedChain, errors,
                            out string verificationFailure))
                    {
                        return true;
                    }

                    SetLastCertificateError(BuildCertificateError(leafCertificate, fingerprint, presentedChain,
                        "pinned as a CA and did not verify the engine's own certificate: " + verificationFailure,
                        errors));
                    return false;
                }

                SetLastCertificateError(BuildCertificateError(leafCertificate, fingerprint, presentedChain,
                    "no pinned certificate was found on the chain the engine presents", errors));
                return false;
            }

            if (caCertificates != null && caCertificates.Count > 0)
            {
                if (TryBuildChain(leafCertificate, caCertificates, presentedChain, errors, out string reason))
                {
                    return true;
                }

                SetLastCertificateError(BuildCertificateError(leafCertificate, fingerprint, presentedChain,
                    "did not verify against the configured certificates: " + reason, errors));
                return false;
            }

            SetLastCertificateError(BuildCertificateError(leafCertificate, fingerprint, presentedChain,
                "certificate is not trusted and no certificate is pinned in the store", errors));
            return false;
        }
        catch (Exception ex)
        {
            SetLastCertificateError("certificate verification failed: " + ex.Message);
            return false;
        }
        finally
        {
            if (ownsCertificate)
            {
                leafCertificate?.Dispose();
            }
        }
    }

    /// <summary>TLS validation callback; a successful check clears the last certificate error.</summary>
    internal bool ValidateCertificate(object sender, X509Certificate certificate, X509Chain chain,
        SslPolicyErrors errors)
    {
        bool trusted = IsCertificateTrusted(certificate, chain, errors);
        if (trusted && Volatile.Read(ref lastCertificateError) != null)
        {
            SetLastCertificateError(null);
        }

        return trusted;
    }

    /// <summary>Opens a TCP connection to the endpoint; a failed attempt sidelines the matching node.</summary>
    internal async ValueTask<Stream> ConnectToNodeAsync(SocketsHttpConnectionContext context,
        CancellationToken cancellationToken)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(context.DnsEndPoint, cancellationToken).ConfigureAwait(false);
            return new NetworkStream(socket, true);
        }
        catch
        {
            socket.Dispose();
            MarkEndpointDead(context.DnsEndPoint);
            throw;
        }
    }

    /// <summary>
    /// Describes the presented certificate, up to two certificates of its chain, the reason
    /// and the SSL policy errors.
    /// </summary>
    private static string BuildCertificateError(X509Certificate2 leaf, string leafFingerprint,
        IList<CertificateCandidate> chain, string reason, SslPolicyErrors errors)
    {
        var parts = new System.Text.StringBuilder();
        parts.Append($"presented certificate {leaf.Subject} ({GroupFingerprint(leafFingerprint)})");
        foreach (CertificateCandidate authority in chain.Take(2))
        {
            parts.Append($" issued by {authority.Certificate.Subject} ({GroupFingerprint(authority.Fingerprint)})");
        }

        parts.Append(" - ").Append(reason).Append(" [ssl policy errors: ").Append(errors.ToString()).Append(']');
        return parts.ToString();
    }

    private void SetLastCertificateError(string error)
    {
        Volatile.Write(ref lastCertificateError, error);
    }
}
