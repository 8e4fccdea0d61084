// Part of the Elasticsearch stand-in (see Program.cs): the HTTP front, routing, error bodies and filter_path.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElasticStandIn;

/// <summary>Builds the stand-in's web application; tests start it in-process on a free port.</summary>
public static class ElasticServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddEnvironmentVariables("ASPNETCORE_").AddCommandLine(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:9200");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var cluster = new Cluster();
        app.Run(cluster.HandleAsync);
        return app;
    }
}

/// <summary>An error answered as the engine answers it: <c>{"error":{root_cause,type,reason},"status"}</c>.</summary>
public sealed class EsError : Exception
{
    public int Status { get; }
    public JsonObject Body { get; }

    public EsError(int status, string type, string reason, JsonObject extra = null) : base(reason)
    {
        Status = status;
        JsonObject Cause()
        {
            var cause = new JsonObject { ["type"] = type, ["reason"] = reason };
            foreach (var (k, v) in extra ?? new JsonObject())
                cause[k] = v?.DeepClone();
            return cause;
        }
        var error = Cause();
        error.Insert(0, "root_cause", new JsonArray(Cause()));
        Body = new JsonObject { ["error"] = error, ["status"] = status };
    }

    /// <summary>The plain form some endpoints use: <c>{"error":"text","status":n}</c>.</summary>
    public EsError(int status, string message) : base(message)
    {
        Status = status;
        Body = new JsonObject { ["error"] = message, ["status"] = status };
    }

    public static EsError BadRequest(string reason, string type = "illegal_argument_exception") => new(400, type, reason);

    public static EsError IndexNotFound(string name) => new(404, "index_not_found_exception", $"no such index [{name}]",
        new JsonObject { ["resource.type"] = "index_or_alias", ["resource.id"] = name, ["index_uuid"] = "_na_", ["index"] = name });
}

public sealed partial class Cluster
{
    private readonly object gate = new();

    // Query parameters the plug-in's calls carry, and the engine's general ones; any other is refused as the engine refuses it.
    private static readonly HashSet<string> KnownParameters = new()
    {
        "pretty", "human", "error_trace", "filter_path", "format", "h", "v", "s", "bytes", "require_alias",
        "ignore_unavailable", "allow_no_indices", "expand_wildcards", "wait_for_status", "timeout", "master_timeout",
        "wait_for_active_shards", "refresh", "flat_settings", "local", "level"
    };

    public async Task HandleAsync(HttpContext context)
    {
        var request = context.Request;
        string body;
        using (var reader = new StreamReader(request.Body))
            body = await reader.ReadToEndAsync();

        var query = request.Query.ToDictionary(p => p.Key, p => p.Value.ToString());
        var path = request.Path.Value ?? "/";
        int status;
        JsonNode reply;
        try
        {
            // Only this fixed list is accepted, on every endpoint. A parameter that the engine
            // takes on some endpoints, such as size or q on _search, is therefore refused here
            // with the 400 the engine gives for unknown ones.
            foreach (var name in query.Keys.Where(k => !KnownParameters.Contains(k)))
                throw EsError.BadRequest($"request [{path}] contains unrecognized parameter: [{name}]");

            var mediaType = (request.ContentType ?? "").Split(';')[0].Trim().ToLowerInvariant();
            // Only JSON and NDJSON bodies pass. The engine also accepts YAML, CBOR and Smile
            // bodies, which get a 406 here.
            if (body.Length > 0 && mediaType is not ("application/json" or "application/x-ndjson"))
                throw new EsError(406, $"Content-Type header [{request.ContentType}] is not supported");

            var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            lock (gate)
                (status, reply) = Route(request.Method, segments, query, body, path);
        }
        catch (EsError error)
        {
            (status, reply) = (error.Status, error.Body);
        }
        catch (Exception e) when (e is FormatException or InvalidOperationException or InvalidCastException or OverflowException or JsonException)
        {
            (status, reply) = (400, new EsError(400, "x_content_parse_exception", e.Message).Body);
        }
        catch (Exception e)
        {
            (status, reply) = (500, new EsError(500, "exception", e.Message).Body);
        }

        context.Response.StatusCode = status;
        if (HttpMethods.IsHead(request.Method) || reply == null)
            return;

        if (reply is JsonValue text && text.TryGetValue<string>(out var plain))
        {
            context.Response.ContentType = "text/plain; charset=UTF-8";
            await context.Response.WriteAsync(plain);
            return;
        }

        if (query.TryGetValue("filter_path", out var filterPath) && filterPath.Length > 0)
            reply = FilterPath(reply, filterPath.Split(',').Select(p => p.Trim().Split('.')).ToList()) ?? new JsonObject();

        context.Response.ContentType = "application/json";
        var pretty = query.ContainsKey("pretty");
        await context.Response.WriteAsync(reply.ToJsonString(new JsonSerializerOptions { WriteIndented = pretty, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) + (pretty ? "\n" : ""));
    }

    private (int, JsonNode) Route(string method, string[] segments, Dictionary<string, string> query, string body, string path)
    {
        bool Is(string m) => string.Equals(method, m, StringComparison.OrdinalIgnoreCase);
        string At(int i) => segments.Length > i ? segments[i] : null;
        var noHandler = new EsError(400, $"no handler found for uri [{path}] and method [{method}]");

        if (segments.Length == 0)
            return Is("GET") || Is("HEAD") ? (200, RootInfo()) : throw noHandler;

        var first = segments[0];
        var target = first.StartsWith('_') ? null : first;
        var endpoint = target == null ? first : At(1);

        switch (endpoint)
        {
            case null when Is("PUT"):
                return (200, CreateIndex(target, ParseObject(body)));
            case null when Is("HEAD"):
                return (ResolveIndices(target, true, true).Count > 0 ? 200 : 404, null);
            case null when Is("DELETE"):
                return (200, DeleteIndex(target));
            case null when Is("GET"):
                return (200, GetIndex(target));
            case "_cluster" when At(1) == "health":
                return Health(At(2), query);
            case "_cat" when At(1) == "indices":
                return (200, CatIndices(At(2), query));
            case "_aliases" when target == null && Is("POST"):
                return (200, UpdateAliases(ParseObject(body)));
            case "_alias" or "_aliases" when Is("GET"):
                return GetAliases(target, At(target == null ? 1 : 2));
            case "_mapping" when Is("GET"):
                return (200, PerIndex(target, ix => new JsonObject { ["mappings"] = ix.Mappings.DeepClone() }));
            case "_settings" when Is("GET"):
                return (200, PerIndex(target, ix => new JsonObject { ["settings"] = ix.RenderSettings(query.ContainsKey("flat_settings") && query["flat_settings"] != "false") }));
            case "_settings" when Is("PUT"):
                return (200, UpdateSettings(target, ParseObject(body)));
            case "_refresh":
                return (200, Refresh(target));
            case "_count":
                return (200, Count(target, body.Length > 0 ? ParseObject(body) : new JsonObject(), query));
            case "_bulk" when Is("POST") || Is("PUT"):
                return (200, Bulk(target, body, query));
            case "_search":
                return Search(target, body.Length > 0 ? ParseObject(body) : new JsonObject(), query);
            case "_msearch":
                return (200, MultiSearch(target, body, query));
            case "_analyze":
                return (200, Analyze(target, ParseObject(body)));
            default:
                throw noHandler;
        }
    }

    /// <summary>
    /// The root answer is fixed here, whereas a real node reports its own name, cluster name,
    /// cluster UUID and build.
    /// </summary>
    private static JsonObject RootInfo() => new()
    {
        ["name"] = "stand-in-node",
        ["cluster_name"] = "stand-in",
        ["cluster_uuid"] = "stand-in-cluster",
        ["version"] = new JsonObject
        {
            ["number"] = "8.15.0",
            ["build_flavor"] = "default",
            ["build_type"] = "stand-in",
            ["build_snapshot"] = false,
            ["minimum_wire_compatibility_version"] = "7.17.0",
            ["minimum_index_compatibility_version"] = "7.0.0"
        },
        ["tagline"] = "in-memory search engine stand-in"
    };

    internal static JsonObject ParseObject(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return new JsonObject();
        try
        {
            return JsonNode.Parse(body) as JsonObject ?? throw EsError.BadRequest("request body must be a JSON object", "parse_exception");
        }
        catch (JsonException e)
        {
            throw EsError.BadRequest(e.Message, "x_content_parse_exception");
        }
    }

    /// <summary>Keeps only the paths that match one of the patterns; <c>*</c> matches one key, <c>**</c> any depth; arrays are transparent.</summary>
    private static JsonNode FilterPath(JsonNode node, List<string[]> patterns)
    {
        if (node is JsonArray array)
        {
            var kept = new JsonArray();
            foreach (var item in array)
            {
                var filtered = FilterPath(item, patterns);
                if (filtered != null)
                    kept.Add(filtered);
            }
            return kept.Count > 0 ? kept : null;
        }

        if (node is not JsonObject obj)
            return null;

        var result = new JsonObject();
        foreach (var (key, value) in obj)
        {
            var tails = new List<string[]>();
            var whole = false;
            foreach (var pattern in patterns)
            {
                if (pattern[0] == "**")
                {
                    tails.Add(pattern);
                    if (pattern.Length > 1 && Glob(pattern[1], key))
                    {
                        if (pattern.Length == 2) whole = true;
                        else tails.Add(pattern[2..]);
                    }
                }
                else if (Glob(pattern[0], key))
                {
                    if (pattern.Length == 1) whole = true;
                    else tails.Add(pattern[1..]);
                }
            }

            if (whole)
                result[key] = value?.DeepClone();
            else if (tails.Count > 0 && FilterPath(value, tails) is { } sub)
                result[key] = sub;
        }
        return result.Count > 0 ? result : null;
    }

    /// <summary>Matches a name against a pattern with <c>*</c> wildcards.</summary>
    internal static bool Glob(string pattern, string name)
    {
        if (!pattern.Contains('*'))
            return pattern == name;
        var parts = pattern.Split('*');
        if (!name.StartsWith(parts[0], StringComparison.Ordinal) || !name.EndsWith(parts[^1], StringComparison.Ordinal)
            || name.Length < parts[0].Length + parts[^1].Length)
            return false;
        var at = parts[0].Length;
        for (var i = 1; i < parts.Length - 1; i++)
        {
            var found = name.IndexOf(parts[i], at, StringComparison.Ordinal);
            if (found < 0 || found + parts[i].Length > name.Length - parts[^1].Length)
                return false;
            at = found + parts[i].Length;
        }
        return true;
    }
}
