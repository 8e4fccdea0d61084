using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Search.Elastic.Services.Engine;

/// <summary>
/// Transport material for a pooled engine connection, prepared by the caller before asking
/// the pool for a connection.
/// </summary>
public class EngineConnectionOptions
{
    /// <summary>
    /// Engine nodes in priority order; null entries are ignored.
    /// </summary>
    public IList<Uri> Nodes { get; set; } = [];

    /// <summary>
    /// Authorization header scheme (Basic / ApiKey / Bearer) or null for anonymous.
    /// </summary>
    public string AuthorizationScheme { get; set; }

    /// <summary>
    /// Authorization header parameter matching AuthorizationScheme.
    /// </summary>
    public string AuthorizationParameter { get; set; }

    /// <summary>
    /// SHA-256 thumbprint of the pinned server certificate. Separators and an algorithm prefix
    /// are tolerated; anything that isn't 64 hex digits makes the connection report an error.
    /// </summary>
    public string CertificateFingerprint { get; set; }

    /// <summary>
    /// PEM bundle of operator-supplied root certificates.
    /// </summary>
    public string CaCertificatePem { get; set; }

    /// <summary>
    /// An error the caller found while building these options; when set, the pool hands back a
    /// connection carrying this error instead of building one.
    /// </summary>
    public string Error { get; set; }
}
