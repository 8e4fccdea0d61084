// Part of the Elasticsearch stand-in (see Program.cs): indices with their settings, mappings and aliases,
// documents as the mapping indexes them, the bulk API and the one plain analyzer.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ElasticStandIn;

/// <summary>The indexed values of a document or of one nested object, by full field path; text fields keep their tokens.</summary>
internal class Entry
{
    public readonly Dictionary<string, List<object>> Values = new();
    public readonly Dictionary<string, List<(string Term, int Position)>> Tokens = new();
}

internal sealed class Doc : Entry
{
    public string Id;
    public JsonObject Source;
    public long Version;
    public long SeqNo;
    public readonly Dictionary<string, List<Entry>> Nested = new();
}

internal sealed record Field(string Type, JsonObject Definition)
{
    public bool IsText => Type is "text" or "match_only_text" or "search_as_you_type";
    public bool IsKeyword => Type is "keyword" or "constant_keyword" or "wildcard" or "version";
    public bool IsDate => Type is "date" or "date_nanos";
    public bool IsNumber => Type is "long" or "integer" or "short" or "byte" or "double" or "float" or "half_float" or "scaled_float" or "unsigned_long";
}

internal sealed class Index
{
    public readonly string Name;
    public readonly string Uuid = Convert.ToBase64String(Guid.NewGuid().ToByteArray())[..22].Replace('/', '_').Replace('+', '-');
    public readonly long Created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public readonly SortedDictionary<string, JsonNode> Settings = new(StringComparer.Ordinal);
    public JsonObject Mappings = new();
    public readonly Dictionary<string, JsonObject> Aliases = new();
    public readonly Dictionary<string, Doc> Docs = new();
    public readonly Dictionary<string, long> Tombstones = new();
    public readonly Dictionary<string, Field> Fields = new();
    public readonly HashSet<string> NestedPaths = new();
    public readonly Dictionary<string, object> Cache = new();
    public long SeqNo = -1;
    private Dictionary<string, Doc> snapshot;

    public Index(string name) => Name = name;

    /// <summary>The documents searches see: all of them, or those of the last refresh while refresh_interval is -1.</summary>
    public IEnumerable<Doc> Visible => (snapshot ?? Docs).Values;

    public string Setting(string key) => Settings.TryGetValue("index." + key, out var value) ? value?.ToString() : null;

    /// <summary>
    /// In this stub the shard count only feeds the counts in responses. All documents of an index
    /// sit in one dictionary with one sequence counter, and every write reports shard "0".
    /// Elasticsearch, by contrast, routes each document to a shard that keeps its own sequence
    /// numbers.
    /// </summary>
    public int Shards => int.TryParse(Setting("number_of_shards"), out var n) ? n : 1;

    /// <summary>The cluster's data nodes: one copy of a shard each.</summary>
    public const int DataNodes = 2;

    /// <summary>Replicas wanted; those beyond the data nodes less one stay unassigned.</summary>
    public int Replicas => Setting("auto_expand_replicas") is { } auto && auto != "false"
        ? int.Parse(auto.Split('-')[0], CultureInfo.InvariantCulture)
        : int.TryParse(Setting("number_of_replicas"), out var n) ? n : 1;

    /// <summary>
    /// auto_expand_replicas takes only its lower bound here. "0-1" gives 0 replicas and a green
    /// index, whereas Elasticsearch expands within the range to the nodes available and would give
    /// 1 replica on two data nodes.
    /// </summary>
    public int AssignedReplicas => Math.Min(Replicas, DataNodes - 1);

    public int MaxResultWindow => int.TryParse(Setting("max_result_window"), out var n) ? n : 10000;

    public void Changed() => Cache.Clear();

    public void Refresh()
    {
        // Unless refresh_interval is -1, the snapshot is dropped and searches see every write at
        // once. In Elasticsearch a write becomes searchable only after the next refresh, every
        // second by default.
        snapshot = Setting("refresh_interval") == "-1" ? new Dictionary<string, Doc>(Docs) : null;
        Cache.Clear();
    }

    public void IndexFields()
    {
        Fields.Clear();
        NestedPaths.Clear();
        Walk(Mappings["properties"] as JsonObject, "");

        void Walk(JsonObject properties, string prefix)
        {
            foreach (var (name, node) in properties ?? new JsonObject())
            {
                if (node is not JsonObject definition)
                    continue;
                var path = prefix + name;
                var field = new Field(Cluster.Text(definition["type"]) ?? "object", definition);
                Fields[path] = field;
                if (field.Type == "nested")
                    NestedPaths.Add(path);
                Walk(definition["properties"] as JsonObject, path + ".");
                foreach (var (sub, subNode) in definition["fields"] as JsonObject ?? new JsonObject())
                    if (subNode is JsonObject subDefinition)
                        Fields[path + "." + sub] = new Field(Cluster.Text(subDefinition["type"]) ?? "object", subDefinition);
            }
        }
    }

    public string NestedPathOf(string field) =>
        NestedPaths.Where(p => field.StartsWith(p + ".", StringComparison.Ordinal)).OrderByDescending(p => p.Length).FirstOrDefault();

    public JsonObject RenderSettings(bool flat)
    {
        var all = new SortedDictionary<string, JsonNode>(Settings, StringComparer.Ordinal);
        all.TryAdd("index.number_of_shards", "1");
        all.TryAdd("index.number_of_replicas", "1");
        all["index.uuid"] = Uuid;
        all["index.provided_name"] = Name;
        all["index.creation_date"] = Created.ToString(CultureInfo.InvariantCulture);
        all["index.version.created"] = "8512000";

        var result = new JsonObject();
        foreach (var (key, value) in all)
        {
            if (flat)
            {
                result[key] = value?.DeepClone();
                continue;
            }
            var parts = key.Split('.');
            var node = result;
            for (var i = 0; i < parts.Length - 1 && node != null; i++)
                node = node[parts[i]] is JsonObject child ? child : node.ContainsKey(parts[i]) ? null : (JsonObject)(node[parts[i]] = new JsonObject());
            if (node != null && !node.ContainsKey(parts[^1]))
                node[parts[^1]] = value?.DeepClone();
        }
        return result;
    }
}

/// <summary>The one analyzer: lower-case, ASCII folding, split on what is not a letter or digit.</summary>
internal static class Analysis
{
    private static readonly string[] Folded = new string[char.MaxValue + 1];

    private static string FoldChar(char c)
    {
        var known = Folded[c];
        if (known != null)
            return known;
        var lower = char.ToLowerInvariant(c);
        var folded = lower switch
        {
            'ß' => "ss", 'æ' => "ae", 'œ' => "oe", 'ø' => "o", 'đ' => "d", 'ð' => "d", 'ł' => "l", 'þ' => "th", 'ı' => "i",
            _ => new string(lower.ToString().Normalize(NormalizationForm.FormD)
                .Where(x => CharUnicodeInfo.GetUnicodeCategory(x) != UnicodeCategory.NonSpacingMark).ToArray())
        };
        return Folded[c] = folded;
    }

    /// <summary>
    /// Every text field is indexed with this one analyzer, whatever analyzer its mapping names. It
    /// also folds accents, so "Café" becomes "cafe", which the standard analyzer does not do. It
    /// splits at every character that is not a letter or digit, whereas the standard tokenizer
    /// keeps for example "3.14" as one token.
    /// </summary>
    public static List<(string Term, int Start, int End)> Tokenize(string text)
    {
        var tokens = new List<(string, int, int)>();
        var current = new StringBuilder();
        var start = 0;
        for (var i = 0; i <= text.Length; i++)
        {
            var folded = i < text.Length && char.IsLetterOrDigit(text[i]) ? FoldChar(text[i]) : "";
            if (folded.Length > 0)
            {
                if (current.Length == 0)
                    start = i;
                current.Append(folded);
            }
            else if (current.Length > 0)
            {
                tokens.Add((current.ToString(), start, i));
                current.Clear();
            }
        }
        return tokens;
    }

    public static List<string> Terms(string text) => Tokenize(text).Select(t => t.Term).ToList();

    /// <summary>What a keyword normalizer of lower-case and ASCII folding makes of a value.</summary>
    public static string Normalize(string value) =>
        string.Concat(value.Select(c => char.IsLetterOrDigit(c) ? FoldChar(c) : c.ToString()));
}

public sealed partial class Cluster
{
    private readonly Dictionary<string, Index> indices = new(StringComparer.Ordinal);

    private static readonly HashSet<string> MappingTypes = new()
    {
        "text", "match_only_text", "keyword", "constant_keyword", "wildcard", "long", "integer", "short", "byte", "double",
        "float", "half_float", "scaled_float", "unsigned_long", "date", "date_nanos", "boolean", "binary", "object", "nested",
        "flattened", "join", "geo_point", "geo_shape", "ip", "completion", "search_as_you_type", "token_count", "dense_vector",
        "sparse_vector", "rank_feature", "rank_features", "alias", "percolator", "version", "integer_range", "long_range",
        "float_range", "double_range", "date_range", "ip_range", "histogram"
    };

    private static readonly HashSet<string> RootMappingKeys = new()
    {
        "properties", "dynamic", "_meta", "_source", "_routing", "date_detection", "numeric_detection", "dynamic_templates",
        "dynamic_date_formats", "enabled", "runtime", "subobjects"
    };

    private static readonly string[] KnownSettings =
    {
        "number_of_shards", "number_of_replicas", "refresh_interval", "auto_expand_replicas", "max_result_window",
        "max_inner_result_window", "max_ngram_diff", "max_shingle_diff", "max_terms_count", "codec", "hidden", "priority",
        "default_pipeline", "final_pipeline", "gc_deletes", "number_of_routing_shards", "max_rescore_window",
        "max_docvalue_fields_search", "max_script_fields", "max_regex_length", "mapping.", "analysis.", "similarity.",
        "blocks.", "routing.", "sort.", "search.", "indexing.", "translog.", "merge.", "lifecycle.", "query.", "highlight.",
        "store.", "unassigned.", "write.", "shard.", "soft_deletes."
    };

    private static readonly string[] StaticSettings = { "number_of_shards", "number_of_routing_shards", "codec", "analysis.", "sort.", "store.", "soft_deletes.", "shard." };

    private static bool SettingIn(string key, string[] list) =>
        list.Any(s => s.EndsWith('.') ? key.StartsWith("index." + s, StringComparison.Ordinal) : key == "index." + s);

    private static Dictionary<string, JsonNode> FlattenSettings(JsonNode settings)
    {
        var flat = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        Flatten(settings, "");
        foreach (var key in flat.Keys)
            if (!SettingIn(key, KnownSettings))
                throw EsError.BadRequest($"unknown setting [{key}] please check that any required plugins are installed, or check the breaking changes documentation for removed settings");
        return flat;

        void Flatten(JsonNode node, string prefix)
        {
            if (node is JsonObject obj)
            {
                foreach (var (key, value) in obj)
                    Flatten(value, prefix.Length == 0 ? key : prefix + "." + key);
                return;
            }
            if (prefix.Length == 0)
                return;
            flat[prefix.StartsWith("index.", StringComparison.Ordinal) ? prefix : "index." + prefix] = node switch
            {
                null => null,
                JsonArray array => new JsonArray(array.Select(x => (JsonNode)Text(x)).ToArray()),
                _ => Text(node)
            };
        }
    }

    internal static string Text(JsonNode node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node?.ToJsonString();

    private IEnumerable<Index> AllIndices => indices.Values.OrderBy(i => i.Name, StringComparer.Ordinal);

    private bool IsAlias(string name) => indices.Values.Any(i => i.Aliases.ContainsKey(name));

    /// <summary>Resolves names, aliases, wildcards and comma lists to indices, as the engine does for reads.</summary>
    internal List<Index> ResolveIndices(string expression, bool ignoreUnavailable = false, bool allowNoIndices = true)
    {
        var found = new List<Index>();
        if (string.IsNullOrEmpty(expression) || expression is "_all" or "*")
            found.AddRange(AllIndices);
        else
            foreach (var part in expression.Split(','))
            {
                if (part.Contains('*'))
                    found.AddRange(AllIndices.Where(i => Glob(part, i.Name) || i.Aliases.Keys.Any(a => Glob(part, a))));
                else if (indices.TryGetValue(part, out var index))
                    found.Add(index);
                else if (IsAlias(part))
                    found.AddRange(AllIndices.Where(i => i.Aliases.ContainsKey(part)));
                else if (!ignoreUnavailable)
                    throw EsError.IndexNotFound(part);
            }

        if (found.Count == 0 && !allowNoIndices)
            throw EsError.IndexNotFound(expression ?? "_all");
        return found.Distinct().ToList();
    }

    private static void ValidateIndexName(string name)
    {
        string why = null;
        if (name != name.ToLowerInvariant())
            why = "must be lowercase";
        else if (name.IndexOfAny("\\/*?\"<>| ,#:".ToCharArray()) >= 0)
            why = "must not contain the following characters [ , \", *, \\, <, |, ,, >, /, ?]";
        else if (name.StartsWith('_') || name.StartsWith('-') || name.StartsWith('+'))
            why = "must not start with '_', '-', or '+'";
        else if (name is "." or "..")
            why = "must not be '.' or '..'";
        else if (Encoding.UTF8.GetByteCount(name) > 255)
            why = "index name is too long, (" + Encoding.UTF8.GetByteCount(name) + " > 255)";
        if (why != null)
            throw new EsError(400, "invalid_index_name_exception", $"Invalid index name [{name}], {why}",
                new JsonObject { ["index_uuid"] = "_na_", ["index"] = name });
    }

    private static readonly HashSet<string> BuiltInAnalyzers = new()
    {
        "standard", "simple", "whitespace", "stop", "keyword", "pattern", "fingerprint", "arabic", "armenian", "basque",
        "bengali", "brazilian", "bulgarian", "catalan", "cjk", "czech", "danish", "dutch", "english", "estonian", "finnish",
        "french", "galician", "german", "greek", "hindi", "hungarian", "indonesian", "irish", "italian", "latvian",
        "lithuanian", "norwegian", "persian", "portuguese", "romanian", "russian", "serbian", "sorani", "spanish",
        "swedish", "turkish", "thai"
    };

    /// <summary>Whether an analyzer (or, with <paramref name="kind"/> "normalizer", a normalizer) is built in or defined in the index's analysis settings.</summary>
    internal static bool IsDefined(Index index, string name, string kind = "analyzer") =>
        (kind == "analyzer" ? BuiltInAnalyzers.Contains(name) : name == "lowercase")
        || index?.Settings.Keys.Any(k => k.StartsWith($"index.analysis.{kind}.{name}.", StringComparison.Ordinal)) == true;

    private static readonly string[] DynamicValues = { "true", "false", "strict", "runtime" };

    private static void ValidateProperties(Index index, JsonNode properties)
    {
        if (properties == null)
            return;
        if (properties is not JsonObject obj)
            throw new EsError(400, "mapper_parsing_exception", "Expected map for property [properties]");
        foreach (var (name, node) in obj)
        {
            if (name.Length == 0)
                throw new EsError(400, "mapper_parsing_exception", "field name cannot be an empty string");
            if (node is not JsonObject definition)
                throw new EsError(400, "mapper_parsing_exception", $"Expected map for property [fields] on field [{name}] but got a class java.lang.String");
            if (Cluster.Text(definition["type"]) is { } type && !MappingTypes.Contains(type))
                throw new EsError(400, "mapper_parsing_exception", $"No handler for type [{type}] declared on field [{name}]");
            if (definition["dynamic"] is { } dynamic && !DynamicValues.Contains(Text(dynamic)))
                throw new EsError(400, "mapper_parsing_exception", $"Could not convert [{name}.dynamic] to boolean");
            foreach (var key in new[] { "analyzer", "search_analyzer", "search_quote_analyzer", "normalizer" })
                if (Text(definition[key]) is { } analyzer && !IsDefined(index, analyzer, key == "normalizer" ? "normalizer" : "analyzer"))
                    throw new EsError(400, "mapper_parsing_exception", key == "normalizer"
                        ? $"normalizer [{analyzer}] not found for field [{name}]"
                        : $"analyzer [{analyzer}] has not been configured in mappings");
            ValidateProperties(index, definition["properties"]);
            ValidateProperties(index, definition["fields"]);
        }
    }

    private JsonObject CreateIndex(string name, JsonObject body)
    {
        ValidateIndexName(name);
        if (indices.TryGetValue(name, out var existing))
            throw new EsError(400, "resource_already_exists_exception", $"index [{name}/{existing.Uuid}] already exists",
                new JsonObject { ["index_uuid"] = existing.Uuid, ["index"] = name });
        if (IsAlias(name))
            throw new EsError(400, "invalid_index_name_exception", $"Invalid index name [{name}], already exists as alias",
                new JsonObject { ["index_uuid"] = "_na_", ["index"] = name });
        foreach (var key in body.Select(p => p.Key).Where(k => k is not ("settings" or "mappings" or "aliases")))
            throw new EsError(400, "parse_exception", $"unknown key [{key}] for create index");

        var index = new Index(name);
        foreach (var (key, value) in FlattenSettings(body["settings"]))
            index.Settings[key] = value;

        var mappings = body["mappings"] as JsonObject ?? new JsonObject();
        foreach (var (key, value) in mappings.Where(p => !RootMappingKeys.Contains(p.Key)))
            throw new EsError(400, "mapper_parsing_exception", $"Root mapping definition has unsupported parameters:  [{key} : {Text(value)}]");
        if (mappings["dynamic"] is { } dynamic && !DynamicValues.Contains(Text(dynamic)))
            throw new EsError(400, "mapper_parsing_exception", "Could not convert [dynamic] to boolean");
        ValidateProperties(index, mappings["properties"]);
        index.Mappings = (JsonObject)mappings.DeepClone();
        index.IndexFields();

        foreach (var (alias, properties) in body["aliases"] as JsonObject ?? new JsonObject())
        {
            if (indices.ContainsKey(alias) || alias == name)
                throw new EsError(400, "invalid_alias_name_exception", $"Invalid alias name [{alias}]: an index or data stream exists with the same name as the alias");
            index.Aliases[alias] = properties as JsonObject ?? new JsonObject();
        }

        index.Refresh();
        indices[name] = index;
        return new JsonObject { ["acknowledged"] = true, ["shards_acknowledged"] = true, ["index"] = name };
    }

    private JsonObject DeleteIndex(string target)
    {
        var names = target.Split(',');
        foreach (var name in names)
        {
            if (name.Contains('*') || name == "_all")
                throw EsError.BadRequest("Wildcard expressions or all indices are not allowed");
            if (!indices.ContainsKey(name) && IsAlias(name))
                throw EsError.BadRequest($"The provided expression [{name}] matches an alias, specify the corresponding concrete indices instead.");
            if (!indices.ContainsKey(name))
                throw EsError.IndexNotFound(name);
        }
        foreach (var name in names)
            indices.Remove(name);
        return new JsonObject { ["acknowledged"] = true };
    }

    private JsonObject GetIndex(string target) => PerIndex(target, index => new JsonObject
    {
        ["aliases"] = AliasesOf(index, null),
        ["mappings"] = index.Mappings.DeepClone(),
        ["settings"] = index.RenderSettings(false)
    });

    private JsonObject PerIndex(string target, Func<Index, JsonObject> render)
    {
        var result = new JsonObject();
        foreach (var index in ResolveIndices(target))
            result[index.Name] = render(index);
        return result;
    }

    private JsonObject UpdateSettings(string target, JsonObject body)
    {
        var source = body.Count == 1 && body["settings"] is JsonObject wrapped ? wrapped : body;
        var flat = FlattenSettings(source);
        var list = ResolveIndices(target);
        var fixedKeys = flat.Keys.Where(k => SettingIn(k, StaticSettings)).ToList();
        if (fixedKeys.Count > 0)
            throw EsError.BadRequest($"Can't update non dynamic settings [[{string.Join(", ", fixedKeys)}]] for open indices [{string.Join(", ", list.Select(i => $"[{i.Name}/{i.Uuid}]"))}]");
        foreach (var index in list)
        {
            foreach (var (key, value) in flat)
                if (value == null)
                    index.Settings.Remove(key);
                else
                    index.Settings[key] = value.DeepClone();
            if (flat.ContainsKey("index.refresh_interval"))
                index.Refresh();
        }
        return new JsonObject { ["acknowledged"] = true };
    }

    private JsonObject Refresh(string target)
    {
        var list = ResolveIndices(target);
        foreach (var index in list)
            index.Refresh();
        return new JsonObject { ["_shards"] = Shards(list.Sum(i => i.Shards * (1 + i.Replicas)), list.Sum(i => i.Shards * (1 + i.AssignedReplicas))) };
    }

    private static JsonObject Shards(int total, int successful) =>
        new() { ["total"] = total, ["successful"] = successful, ["failed"] = 0 };

    private (int, JsonNode) Health(string target, Dictionary<string, string> query)
    {
        var list = ResolveIndices(target);
        var primaries = list.Sum(i => i.Shards);
        var active = list.Sum(i => i.Shards * (1 + i.AssignedReplicas));
        var unassigned = list.Sum(i => i.Shards * (i.Replicas - i.AssignedReplicas));
        var status = unassigned > 0 ? "yellow" : "green";
        string[] ranks = { "red", "yellow", "green" };
        // This stub answers at once with 408 when the status is below the one asked for.
        // Elasticsearch instead waits up to the request's timeout for the status to be reached.
        var timedOut = query.TryGetValue("wait_for_status", out var wanted) && Array.IndexOf(ranks, status) < Array.IndexOf(ranks, wanted);
        return (timedOut ? 408 : 200, new JsonObject
        {
            ["cluster_name"] = "stand-in",
            ["status"] = status,
            ["timed_out"] = timedOut,
            ["number_of_nodes"] = Index.DataNodes,
            ["number_of_data_nodes"] = Index.DataNodes,
            ["active_primary_shards"] = primaries,
            ["active_shards"] = active,
            ["relocating_shards"] = 0,
            ["initializing_shards"] = 0,
            ["unassigned_shards"] = unassigned,
            ["delayed_unassigned_shards"] = 0,
            ["number_of_pending_tasks"] = 0,
            ["number_of_in_flight_fetch"] = 0,
            ["task_max_waiting_in_queue_millis"] = 0,
            ["active_shards_percent_as_number"] = active + unassigned == 0 ? 100.0 : 100.0 * active / (active + unassigned)
        });
    }

    private JsonNode CatIndices(string pattern, Dictionary<string, string> query)
    {
        static string Size(long bytes) => bytes < 1024 ? bytes + "b"
            : bytes < 1 << 20 ? (bytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + "kb"
            : (bytes / 1048576.0).ToString("0.#", CultureInfo.InvariantCulture) + "mb";

        var rows = ResolveIndices(pattern).Select(index =>
        {
            // Sizes here are the length of the stored source JSON, and docs.deleted is always "0".
            // Elasticsearch reports the size the index takes on disk and counts deleted documents
            // not yet merged away.
            var size = Size(index.Docs.Values.Sum(d => (long)d.Source.ToJsonString().Length));
            return new Dictionary<string, string>
            {
                ["health"] = index.Replicas > index.AssignedReplicas ? "yellow" : "green",
                ["status"] = "open",
                ["index"] = index.Name,
                ["uuid"] = index.Uuid,
                ["pri"] = index.Shards.ToString(CultureInfo.InvariantCulture),
                ["rep"] = index.Replicas.ToString(CultureInfo.InvariantCulture),
                ["docs.count"] = index.Visible.Count().ToString(CultureInfo.InvariantCulture),
                ["docs.deleted"] = "0",
                ["store.size"] = size,
                ["pri.store.size"] = size,
                ["dataset.size"] = size
            };
        }).ToList();

        var columns = query.TryGetValue("h", out var h) && h.Length > 0 ? h.Split(',') : rows.FirstOrDefault()?.Keys.ToArray() ?? Array.Empty<string>();
        if (query.TryGetValue("format", out var format) && format == "json")
            return new JsonArray(rows.Select(r => (JsonNode)new JsonObject(columns.Select(c => KeyValuePair.Create(c, (JsonNode)r.GetValueOrDefault(c))))).ToArray());

        var lines = rows.Select(r => columns.Select(c => r.GetValueOrDefault(c) ?? "").ToArray()).ToList();
        if (query.ContainsKey("v"))
            lines.Insert(0, columns);
        return JsonValue.Create(string.Concat(lines.Select(l => string.Join(' ', l) + "\n")));
    }

    private static JsonObject AliasesOf(Index index, string[] patterns)
    {
        var result = new JsonObject();
        foreach (var (alias, properties) in index.Aliases.OrderBy(a => a.Key, StringComparer.Ordinal))
            if (patterns == null || patterns.Any(p => Glob(p, alias)))
                result[alias] = properties.DeepClone();
        return result;
    }

    private (int, JsonNode) GetAliases(string target, string names)
    {
        var patterns = names?.Split(',');
        var result = new JsonObject();
        foreach (var index in ResolveIndices(target))
        {
            var aliases = AliasesOf(index, patterns);
            if (patterns == null || aliases.Count > 0)
                result[index.Name] = new JsonObject { ["aliases"] = aliases };
        }

        var missing = patterns?.Where(p => !p.Contains('*') && !ResolveIndices(target).Any(i => i.Aliases.ContainsKey(p))).ToList();
        if (missing is not { Count: > 0 })
            return (200, result);
        var message = $"{(missing.Count == 1 ? "alias" : "aliases")} [{string.Join(",", missing)}] missing";
        if (result.Count == 0)
            throw new EsError(404, message);
        result["error"] = message;
        result["status"] = 404;
        return (404, result);
    }

    private JsonObject UpdateAliases(JsonObject body)
    {
        if (body["actions"] is not JsonArray actions || actions.Count == 0)
            throw new EsError(400, "action_request_validation_exception", "Validation Failed: 1: no alias actions;");

        static List<string> Names(JsonNode node) => node switch
        {
            null => new List<string>(),
            JsonArray array => array.Select(Text).ToList(),
            _ => new List<string> { Text(node) }
        };

        var plan = new List<Action>();
        foreach (var node in actions)
        {
            if (node is not JsonObject action || action.Count != 1 || action.First().Value is not JsonObject spec)
                throw new EsError(400, "x_content_parse_exception", "[aliases] failed to parse field [actions]");
            var kind = action.First().Key;
            if (kind is not ("add" or "remove" or "remove_index"))
                throw new EsError(400, "x_content_parse_exception", $"[alias_action] unknown field [{kind}]");

            var indexNames = Names(spec["index"]).Concat(Names(spec["indices"])).ToList();
            if (indexNames.Count == 0)
                throw new EsError(400, "action_request_validation_exception", "Validation Failed: 1: One of [index] or [indices] is required;");
            var targets = indexNames.SelectMany(n => n.Contains('*') ? AllIndices.Where(i => Glob(n, i.Name))
                : indices.TryGetValue(n, out var index) ? new[] { index } : throw EsError.IndexNotFound(n)).Distinct().ToList();

            if (kind == "remove_index")
            {
                plan.Add(() => targets.ForEach(t => indices.Remove(t.Name)));
                continue;
            }

            var aliasNames = Names(spec["alias"]).Concat(Names(spec["aliases"])).ToList();
            if (aliasNames.Count == 0)
                throw new EsError(400, "action_request_validation_exception", "Validation Failed: 1: One of [alias] or [aliases] is required;");

            if (kind == "add")
            {
                var properties = new JsonObject(spec.Where(p => p.Key is not ("index" or "indices" or "alias" or "aliases" or "must_exist"))
                    .Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())));
                foreach (var alias in aliasNames.Where(indices.ContainsKey))
                    throw new EsError(400, "invalid_alias_name_exception", $"Invalid alias name [{alias}]: an index or data stream exists with the same name as the alias");
                plan.Add(() => targets.ForEach(t => aliasNames.ForEach(a => t.Aliases[a] = (JsonObject)properties.DeepClone())));
            }
            else
            {
                var missing = aliasNames.Where(a => !a.Contains('*') && !targets.Any(t => t.Aliases.ContainsKey(a))).ToList();
                if (missing.Count > 0 && spec["must_exist"]?.GetValue<bool>() != false)
                    throw new EsError(404, "aliases_not_found_exception", $"aliases [{string.Join(",", missing)}] missing",
                        new JsonObject { ["resource.type"] = "aliases", ["resource.id"] = string.Join(",", missing) });
                plan.Add(() => targets.ForEach(t =>
                {
                    foreach (var alias in t.Aliases.Keys.Where(k => aliasNames.Any(p => Glob(p, k))).ToList())
                        t.Aliases.Remove(alias);
                }));
            }
        }

        plan.ForEach(step => step());
        return new JsonObject { ["acknowledged"] = true, ["errors"] = false };
    }

    private JsonObject Analyze(string target, JsonObject body)
    {
        var index = target == null ? null : ResolveIndices(target).FirstOrDefault();
        var texts = body["text"] switch
        {
            null => throw new EsError(400, "action_request_validation_exception", "Validation Failed: 1: text is missing;"),
            JsonArray array => array.Select(Text).ToList(),
            var one => new List<string> { Text(one) }
        };

        var whole = false;
        var normalize = false;
        if (Cluster.Text(body["analyzer"]) is { } analyzer)
        {
            if (!IsDefined(index, analyzer))
                throw EsError.BadRequest(index == null ? $"failed to find global analyzer [{analyzer}]" : $"failed to find analyzer [{analyzer}]");
            // Any defined analyzer other than keyword tokenizes with the single analyzer above. So
            // "english" does not stem here, and "whitespace" still splits on punctuation and
            // lower-cases, unlike in Elasticsearch.
            whole = analyzer == "keyword";
        }
        else if (Cluster.Text(body["field"]) is { } fieldName && index != null && index.Fields.TryGetValue(fieldName, out var field) && !field.IsText)
        {
            whole = true;
            normalize = field.Definition["normalizer"] != null;
        }

        var tokens = new JsonArray();
        var position = 0;
        var offset = 0;
        foreach (var text in texts)
        {
            // Every token gets the type "<ALPHANUM>", even a number, which the standard tokenizer
            // types "<NUM>".
            var pieces = whole ? new List<(string Term, int Start, int End)> { (normalize ? Analysis.Normalize(text) : text, 0, text.Length) } : Analysis.Tokenize(text);
            foreach (var (term, start, end) in pieces)
                tokens.Add(new JsonObject
                {
                    ["token"] = term,
                    ["start_offset"] = offset + start,
                    ["end_offset"] = offset + end,
                    ["type"] = whole ? "word" : "<ALPHANUM>",
                    ["position"] = position++
                });
            position += 100;
            offset += text.Length + 1;
        }
        return new JsonObject { ["tokens"] = tokens };
    }

    // ---- documents ----

    private static EsError ParseFailure(string reason) => new(400, "document_parsing_exception", reason);

    private static string Preview(JsonNode value)
    {
        var text = Text(value) ?? "null";
        return text.Length > 20 ? text[..20] + "..." : text;
    }

    /// <summary>Indexes a document's source as its index's mapping says, adding fields where the mapping is dynamic.</summary>
    private static Doc ParseDocument(Index index, string id, JsonObject source)
    {
        var doc = new Doc { Id = id, Source = source };
        WalkObject(index, doc, doc, source, "", index.Mappings, Cluster.Text(index.Mappings["dynamic"]) ?? "true");
        return doc;
    }

    private static void WalkObject(Index index, Doc doc, Entry into, JsonObject obj, string prefix, JsonObject holder, string dynamic)
    {
        foreach (var (key, value) in obj)
        {
            if (key.Length == 0)
                throw ParseFailure("field name cannot be an empty string");
            var definition = (holder["properties"] as JsonObject)?[key] as JsonObject;
            if (definition == null)
            {
                if (dynamic == "strict")
                    throw new EsError(400, "strict_dynamic_mapping_exception",
                        $"[1:2] mapping set to strict, dynamic introduction of [{key}] within [{(prefix.Length == 0 ? "_doc" : prefix.TrimEnd('.'))}] is not allowed");
                if (dynamic is "false" or "runtime" || (definition = Infer(value)) == null)
                    continue;
                ((JsonObject)(holder["properties"] ??= new JsonObject()))[key] = definition;
                index.IndexFields();
            }
            AddValue(index, doc, into, definition, prefix + key, value, Cluster.Text(definition["dynamic"]) ?? dynamic);
        }
    }

    private static JsonObject Infer(JsonNode value)
    {
        switch (value)
        {
            case JsonArray array:
                return array.Select(Infer).FirstOrDefault(d => d != null);
            case JsonObject:
                return new JsonObject { ["properties"] = new JsonObject() };
            case JsonValue scalar:
                return scalar.GetValueKind() switch
                {
                    JsonValueKind.String when Regex.IsMatch(Text(scalar), @"^\d{4}-\d{2}-\d{2}") && TryParseDate(scalar, out _) => new JsonObject { ["type"] = "date" },
                    JsonValueKind.String => new JsonObject
                    {
                        ["type"] = "text",
                        ["fields"] = new JsonObject { ["keyword"] = new JsonObject { ["type"] = "keyword", ["ignore_above"] = 256 } }
                    },
                    JsonValueKind.Number => new JsonObject { ["type"] = scalar.ToJsonString().IndexOfAny(new[] { '.', 'e', 'E' }) >= 0 ? "float" : "long" },
                    JsonValueKind.True or JsonValueKind.False => new JsonObject { ["type"] = "boolean" },
                    _ => null
                };
            default:
                return null;
        }
    }

    private static void AddValue(Index index, Doc doc, Entry into, JsonObject definition, string path, JsonNode value, string dynamic)
    {
        if (value == null)
            return;
        if (value is JsonArray array)
        {
            foreach (var item in array)
                AddValue(index, doc, into, definition, path, item, dynamic);
            return;
        }

        var type = Cluster.Text(definition["type"]) ?? "object";
        if (type is "object" or "nested")
        {
            if (value is not JsonObject child)
                throw ParseFailure($"object mapping for [{path}] tried to parse field [{path}] as object, but found a concrete value");
            if (type == "object")
            {
                WalkObject(index, doc, into, child, path + ".", definition, dynamic);
                return;
            }
            var nested = new Entry();
            WalkObject(index, doc, nested, child, path + ".", definition, dynamic);
            (doc.Nested.TryGetValue(path, out var list) ? list : doc.Nested[path] = new List<Entry>()).Add(nested);
            return;
        }

        if (value is JsonObject)
            throw ParseFailure($"failed to parse field [{path}] of type [{type}] in document with id '{doc.Id}'. Preview of field's value: '{Preview(value)}'");

        Store(into, path, new Field(type, definition), value, doc.Id);
        foreach (var (sub, subNode) in definition["fields"] as JsonObject ?? new JsonObject())
            if (subNode is JsonObject subDefinition)
                Store(into, path + "." + sub, new Field(Cluster.Text(subDefinition["type"]) ?? "object", subDefinition), value, doc.Id);

        var copyTo = definition["copy_to"] switch { null => new List<string>(), JsonArray a => a.Select(Text).ToList(), var one => new List<string> { Text(one) } };
        foreach (var target in copyTo)
            if (index.Fields.TryGetValue(target, out var targetField))
            {
                Store(into, target, targetField, value, doc.Id);
                foreach (var (sub, subNode) in targetField.Definition["fields"] as JsonObject ?? new JsonObject())
                    if (subNode is JsonObject subDefinition)
                        Store(into, target + "." + sub, new Field(Cluster.Text(subDefinition["type"]) ?? "object", subDefinition), value, doc.Id);
            }
    }

    private static void Store(Entry into, string path, Field field, JsonNode value, string id)
    {
        var converted = Convert(field, value, path, id);
        if (converted == null)
            return;
        (into.Values.TryGetValue(path, out var values) ? values : into.Values[path] = new List<object>()).Add(converted);
        if (!field.IsText)
            return;
        var tokens = into.Tokens.TryGetValue(path, out var known) ? known : into.Tokens[path] = new List<(string, int)>();
        var position = tokens.Count == 0 ? 0 : tokens[^1].Position + 101;
        foreach (var term in Analysis.Terms((string)converted))
            tokens.Add((term, position++));
    }

    /// <summary>A source or query value as the field type holds it: a string, a double (dates as epoch milliseconds) or a bool; null when not indexed.</summary>
    internal static object Convert(Field field, JsonNode value, string path, string id)
    {
        var text = Text(value);
        EsError Failure() => ParseFailure($"failed to parse field [{path}] of type [{field.Type}] in document with id '{id}'. Preview of field's value: '{Preview(value)}'");

        if (field.IsText || field.IsKeyword)
        {
            if (field.IsKeyword && field.Definition["ignore_above"] is { } above && text.Length > int.Parse(Text(above), CultureInfo.InvariantCulture))
                return null;
            return field.IsKeyword && field.Definition["normalizer"] != null ? Analysis.Normalize(text) : text;
        }
        if (field.IsNumber)
        {
            // No range check is made for the integer types here. A value of 300 in a byte field is
            // stored, where Elasticsearch rejects the document because the value is out of range.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                throw Failure();
            return field.Type is "double" or "float" or "half_float" or "scaled_float" ? number : Math.Truncate(number);
        }
        if (field.IsDate)
            return TryParseDate(value, out var millis) ? millis : throw Failure();
        if (field.Type == "boolean")
            return text switch { "true" => true, "false" or "" => false, _ => throw Failure() };
        return null;
    }

    internal static bool TryParseDate(JsonNode value, out double millis)
    {
        var text = Text(value);
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epoch))
        {
            millis = epoch;
            return true;
        }
        var ok = Regex.IsMatch(text ?? "", @"^\d{4}-\d{2}-\d{2}")
            && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date);
        millis = ok ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUnixTimeMilliseconds() : 0;
        return ok;
    }

    // ---- bulk ----

    private static readonly HashSet<string> BulkMetaKeys = new()
    {
        "_index", "_id", "version", "version_type", "retry_on_conflict", "require_alias", "routing", "if_seq_no",
        "if_primary_term", "pipeline", "dynamic_templates", "require_data_stream"
    };

    private JsonObject Bulk(string target, string body, Dictionary<string, string> query)
    {
        var watch = Stopwatch.StartNew();
        if (body.Trim().Length == 0)
            throw new EsError(400, "action_request_validation_exception", "Validation Failed: 1: no requests added;");
        if (!body.EndsWith('\n'))
            throw EsError.BadRequest("The bulk request must be terminated by a newline [\\n]");

        var requireAlias = query.TryGetValue("require_alias", out var flag) && flag != "false";
        var lines = body.Split('\n');
        var items = new JsonArray();
        var errors = false;
        for (var i = 0; i < lines.Length; i++)
        {
            if (lines[i].Trim().Length == 0)
                continue;
            var lineNumber = i + 1;
            JsonObject action;
            try
            {
                action = JsonNode.Parse(lines[i]) as JsonObject;
            }
            catch (JsonException)
            {
                action = null;
            }
            if (action == null || action.Count != 1 || action.First().Value is not JsonObject meta)
                throw EsError.BadRequest($"Malformed action/metadata line [{lineNumber}], expected START_OBJECT or END_OBJECT but found [VALUE_STRING]");
            var operation = action.First().Key;
            if (operation is not ("index" or "create" or "update" or "delete"))
                throw EsError.BadRequest($"Malformed action/metadata line [{lineNumber}], expected field [create], [delete], [index] or [update] but found [{operation}]");
            foreach (var key in meta.Select(p => p.Key).Where(k => !BulkMetaKeys.Contains(k)))
                throw EsError.BadRequest($"Action/metadata line [{lineNumber}] contains an unknown parameter [{key}]");

            JsonObject source = null;
            string sourceError = null;
            if (operation != "delete")
            {
                if (++i >= lines.Length || lines[i].Trim().Length == 0)
                    throw new EsError(400, "action_request_validation_exception", "Validation Failed: 1: source is missing;");
                try
                {
                    source = JsonNode.Parse(lines[i]) as JsonObject;
                    sourceError = source == null ? "source is not a JSON object" : null;
                }
                catch (JsonException e)
                {
                    sourceError = e.Message;
                }
            }

            var indexName = Text(meta["_index"]) ?? target
                ?? throw new EsError(400, "action_request_validation_exception", "Validation Failed: 1: index is missing;");
            var id = Text(meta["_id"]);
            if (id == null && operation is "update" or "delete")
                throw new EsError(400, "action_request_validation_exception", "Validation Failed: 1: id is missing;");

            JsonObject item;
            try
            {
                item = Write(operation, indexName, id, meta, source, sourceError, requireAlias || meta["require_alias"]?.GetValue<bool>() == true);
            }
            catch (EsError e)
            {
                errors = true;
                var error = (JsonObject)e.Body["error"]!.DeepClone();
                error.Remove("root_cause");
                item = new JsonObject { ["_index"] = indexName, ["_id"] = id, ["status"] = e.Status, ["error"] = error };
            }
            items.Add(new JsonObject { [operation] = item });
        }
        return new JsonObject { ["errors"] = errors, ["took"] = watch.ElapsedMilliseconds, ["items"] = items };
    }

    private Index WriteIndex(string name, bool requireAlias, bool autoCreate)
    {
        var holders = indices.Values.Where(i => i.Aliases.ContainsKey(name)).ToList();
        if (holders.Count == 1)
            return holders[0];
        if (holders.Count > 1)
            return holders.SingleOrDefault(i => i.Aliases[name]["is_write_index"]?.GetValue<bool>() == true)
                ?? throw EsError.BadRequest($"no write index is defined for alias [{name}]. The write index may be explicitly disabled using is_write_index=false or the alias points to multiple indices without one being designated as a write index");
        if (requireAlias)
            throw new EsError(404, "index_not_found_exception", $"no such index [{name}] and [require_alias] request flag is [true] and [{name}] is not an alias",
                new JsonObject { ["resource.type"] = "index_or_alias", ["resource.id"] = name, ["index_uuid"] = "_na_", ["index"] = name });
        if (indices.TryGetValue(name, out var index))
            return index;
        if (!autoCreate)
            throw EsError.IndexNotFound(name);
        CreateIndex(name, new JsonObject());
        return indices[name];
    }

    private JsonObject Write(string operation, string indexName, string id, JsonObject meta, JsonObject source, string sourceError, bool requireAlias)
    {
        var index = WriteIndex(indexName, requireAlias, operation is "index" or "create");
        id ??= System.Convert.ToBase64String(Guid.NewGuid().ToByteArray())[..20].Replace('/', '_').Replace('+', '-');
        var where = new JsonObject { ["index_uuid"] = index.Uuid, ["shard"] = "0", ["index"] = index.Name };
        EsError Conflict(string reason) => new(409, "version_conflict_engine_exception", reason, where);

        var versionType = Text(meta["version_type"]) ?? "internal";
        long? version = meta["version"] is { } v ? long.Parse(Text(v), CultureInfo.InvariantCulture) : null;
        if (versionType is not ("internal" or "external" or "external_gte"))
            throw EsError.BadRequest($"No version type match [{versionType}]");
        if (versionType == "internal" && version != null)
            throw new EsError(400, "action_request_validation_exception", "Validation Failed: 1: internal versioning can not be used for optimistic concurrency control. Please use `if_seq_no` and `if_primary_term` instead;");
        if (versionType != "internal" && version == null)
            throw new EsError(400, "action_request_validation_exception", "Validation Failed: 1: an external version is required;");
        if (sourceError != null)
            throw ParseFailure("failed to parse: " + sourceError);

        index.Docs.TryGetValue(id, out var existing);
        long? current = existing?.Version ?? (index.Tombstones.TryGetValue(id, out var dead) ? dead : null);
        if (operation != "update" && current != null)
        {
            if (versionType == "external_gte" && version < current)
                throw Conflict($"[{id}]: version conflict, current version [{current}] is higher than the version provided [{version}]");
            if (versionType == "external" && version <= current)
                throw Conflict($"[{id}]: version conflict, current version [{current}] is higher or equal to the one provided [{version}]");
        }
        var nextVersion = version ?? (current ?? 0) + 1;

        string result;
        int status;
        Doc written = null;
        switch (operation)
        {
            case "create" when existing != null:
                throw Conflict($"[{id}]: version conflict, document already exists (current version [{existing.Version}])");
            case "index" or "create":
                written = ParseDocument(index, id, source);
                (result, status) = existing == null ? ("created", 201) : ("updated", 200);
                break;
            case "update":
                if (existing == null)
                    throw new EsError(404, "document_missing_exception", $"[{id}]: document missing", where);
                // Only a partial "doc" is merged in this stub. An update with a script is refused
                // as missing its doc, and an update of a missing document with "upsert" gives 404.
                // Elasticsearch runs the script or creates the document from the upsert.
                if (source["doc"] is not JsonObject partial)
                    throw new EsError(400, "action_request_validation_exception", "Validation Failed: 1: script or doc is missing;");
                var merged = (JsonObject)existing.Source.DeepClone();
                Merge(merged, partial);
                if (JsonNode.DeepEquals(merged, existing.Source) && source["detect_noop"]?.GetValue<bool>() != false)
                    return Item(index, existing, "noop", 200);
                written = ParseDocument(index, id, merged);
                nextVersion = existing.Version + 1;
                (result, status) = ("updated", 200);
                break;
            default:
                index.Docs.Remove(id);
                index.Tombstones[id] = nextVersion;
                index.Changed();
                (result, status) = existing == null ? ("not_found", 404) : ("deleted", 200);
                return Item(index, new Doc { Id = id, Version = nextVersion, SeqNo = ++index.SeqNo }, result, status);
        }

        written.Version = nextVersion;
        written.SeqNo = ++index.SeqNo;
        index.Docs[id] = written;
        index.Tombstones.Remove(id);
        index.Changed();
        return Item(index, written, result, status);
    }

    private static void Merge(JsonObject target, JsonObject patch)
    {
        foreach (var (key, value) in patch)
            if (value is JsonObject inner && target[key] is JsonObject existing)
                Merge(existing, inner);
            else
                target[key] = value?.DeepClone();
    }

    private static JsonObject Item(Index index, Doc doc, string result, int status) => new()
    {
        ["_index"] = index.Name,
        ["_id"] = doc.Id,
        ["_version"] = doc.Version,
        ["result"] = result,
        ["_shards"] = Shards(result == "noop" ? 0 : 1 + index.Replicas, result == "noop" ? 0 : 1 + index.AssignedReplicas),
        ["_seq_no"] = doc.SeqNo,
        ["_primary_term"] = 1,
        ["status"] = status
    };
}
