/*
 * Describes one engine call as a verb, a path relative to the base URL, a verbatim body, a content
 * type, a kind and an idempotency flag. Static factories build each verb. Each factory sets only
 * the members that verb needs, and the rest keep their property defaults.
 */
using Nop.Core;

namespace MelveVo.Plugin.Search.Elastic.Services.Engine;

/// <summary>
/// A request addressed at the engine, path-relative to its base URL.
/// </summary>
public class EngineRequest
{
    public HttpMethod Method { get; set; } = HttpMethod.Get;

    /// <summary>Path relative to the endpoint base, e.g. <c>nfs_products/_search</c>.</summary>
    public string Path { get; set; }

    /// <summary>Raw payload, sent verbatim.</summary>
    public string Body { get; set; }

    public string ContentType { get; set; } = MimeTypes.ApplicationJsonUtf8;

    public EngineRequestKind Kind { get; set; }

    /// <summary>
    /// A request the engine treats as idempotent.
    /// </summary>
    public bool Idempotent { get; set; } = true;

    /// <summary>
    /// Like Put, Delete and Head, this factory files the request as Admin unless the caller picks
    /// another kind. It sends no body.
    /// </summary>
    public static EngineRequest Get(string path, EngineRequestKind kind = EngineRequestKind.Admin)
    {
        return new EngineRequest { Method = HttpMethod.Get, Path = path, Kind = kind };
    }

    /// <summary>
    /// Post is the only factory whose kind defaults to Search. It always sets ContentType from its
    /// own parameter, so the property default never applies to requests built here.
    /// </summary>
    public static EngineRequest Post(
        string path,
        string body,
        EngineRequestKind kind = EngineRequestKind.Search,
        string contentType = "application/json")
    {
        return new EngineRequest
        {
            Method = HttpMethod.Post,
            Path = path,
            Body = body,
            Kind = kind,
            ContentType = contentType
        };
    }

    public static EngineRequest Put(string path, string body, EngineRequestKind kind = EngineRequestKind.Admin)
    {
        return new EngineRequest { Method = HttpMethod.Put, Path = path, Body = body, Kind = kind };
    }

    public static EngineRequest Delete(string path, EngineRequestKind kind = EngineRequestKind.Admin)
    {
        return new EngineRequest
        {
            Method = HttpMethod.Delete,
            Path = path,
            Kind = kind,
            Idempotent = true
        };
    }

    public static EngineRequest Head(string path, EngineRequestKind kind = EngineRequestKind.Admin)
    {
        return new EngineRequest { Method = HttpMethod.Head, Path = path, Kind = kind };
    }
}
