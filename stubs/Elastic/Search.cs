// Part of the Elasticsearch stand-in (see Program.cs): search, count and multi-search worked out on the stored
// documents, with BM25 scores, the query types the plug-in builds, sorting and the phrase suggester.
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ElasticStandIn;

/// <summary>A compiled query: the score of a matching entry, or null when it does not match.</summary>
internal delegate double? Query(Entry entry);

internal sealed class FieldStats
{
    public int DocCount;
    public double AverageLength;
    public readonly Dictionary<string, int> Frequency = new(StringComparer.Ordinal);
}

internal sealed record SortSpec(string Field, bool Descending, string Mode, JsonNode Missing, string NestedPath, JsonNode NestedFilter, string UnmappedType);

public sealed partial class Cluster
{
    private static readonly HashSet<string> SearchKeys = new()
    {
        "query", "sort", "from", "size", "track_total_hits", "_source", "post_filter", "suggest", "timeout", "min_score",
        "track_scores", "explain", "stored_fields", "version", "seq_no_primary_term", "aggs", "aggregations"
    };

    private static bool Flag(Dictionary<string, string> query, string name, bool fallback) =>
        query.TryGetValue(name, out var value) ? value != "false" : fallback;

    private (int, JsonNode) Search(string target, JsonObject body, Dictionary<string, string> query) =>
        (200, RunSearch(target, body, Flag(query, "ignore_unavailable", false), Flag(query, "allow_no_indices", true)));

    private JsonObject MultiSearch(string target, string body, Dictionary<string, string> query)
    {
        var watch = Stopwatch.StartNew();
        if (body.Length > 0 && !body.EndsWith('\n'))
            throw EsError.BadRequest("The msearch request must be terminated by a newline [\\n]");
        var lines = body.Split('\n').ToList();
        lines.RemoveAt(lines.Count - 1);
        if (lines.Count == 0)
            throw new EsError(400, "action_request_validation_exception", "Validation Failed: 1: no requests added;");

        var responses = new JsonArray();
        for (var i = 0; i < lines.Count; i += 2)
        {
            var header = ParseObject(lines[i]);
            var search = ParseObject(i + 1 < lines.Count ? lines[i + 1] : "");
            var indexNames = header["index"] switch { null => target, JsonArray a => string.Join(",", a.Select(Text)), var one => Text(one) };
            try
            {
                var response = RunSearch(indexNames, search,
                    header["ignore_unavailable"]?.GetValue<bool>() ?? Flag(query, "ignore_unavailable", false),
                    header["allow_no_indices"]?.GetValue<bool>() ?? Flag(query, "allow_no_indices", true));
                response["status"] = 200;
                responses.Add(response);
            }
            catch (EsError e)
            {
                responses.Add(e.Body.DeepClone());
            }
        }
        return new JsonObject { ["took"] = watch.ElapsedMilliseconds, ["responses"] = responses };
    }

    private JsonObject Count(string target, JsonObject body, Dictionary<string, string> query)
    {
        foreach (var key in body.Select(p => p.Key).Where(k => k != "query"))
            throw new EsError(400, "parsing_exception", $"request does not support [{key}]");
        var list = ResolveIndices(target, Flag(query, "ignore_unavailable", false), Flag(query, "allow_no_indices", true));
        var count = 0;
        foreach (var index in list.Count == 0 ? new List<Index> { new("") } : list)
        {
            var matcher = body["query"] == null ? (_ => 1.0) : new Searcher(index).Compile(body["query"]);
            count += index.Visible.Count(d => matcher(d) != null);
        }
        return new JsonObject { ["count"] = count, ["_shards"] = new JsonObject { ["total"] = list.Count, ["successful"] = list.Count, ["skipped"] = 0, ["failed"] = 0 } };
    }

    private JsonObject RunSearch(string target, JsonObject body, bool ignoreUnavailable, bool allowNoIndices)
    {
        var watch = Stopwatch.StartNew();
        foreach (var key in body.Select(p => p.Key).Where(k => !SearchKeys.Contains(k)))
            throw new EsError(400, "parsing_exception", $"Unknown key for a START_OBJECT in [{key}].");
        if (body["aggs"] != null || body["aggregations"] != null)
            throw EsError.BadRequest("this Elasticsearch stand-in computes no aggregations");

        var from = body["from"] is { } f ? (int)Searcher.Number(f) : 0;
        var size = body["size"] is { } s ? (int)Searcher.Number(s) : 10;
        if (from < 0)
            throw EsError.BadRequest("[from] parameter cannot be negative");
        if (size < 0)
            throw EsError.BadRequest($"[size] parameter cannot be negative, found [{size}]");

        var list = ResolveIndices(target, ignoreUnavailable, allowNoIndices);
        foreach (var index in list.Where(i => from + size > i.MaxResultWindow))
            throw EsError.BadRequest($"Result window is too large, from + size must be less than or equal to: [{index.MaxResultWindow}] but was [{from + size}]. See the scroll api for a more efficient way to request large data sets. This limit can be set by changing the [{"index.max_result_window"}] index level setting.");

        var sorts = Searcher.ParseSort(body["sort"]);
        var explicitSort = sorts.Count > 0;
        if (!explicitSort)
            sorts.Add(new SortSpec("_score", true, null, null, null, null, null));
        var minScore = body["min_score"] is { } m ? Searcher.Number(m) : (double?)null;

        var hits = new List<(Index Index, Doc Doc, double Score, object[] Keys)>();
        Searcher first = null;
        foreach (var index in list.Count == 0 ? new List<Index> { new("") } : list)
        {
            var searcher = new Searcher(index);
            first ??= searcher;
            var matcher = body["query"] == null ? (_ => 1.0) : searcher.Compile(body["query"]);
            var postFilter = body["post_filter"] == null ? null : searcher.Compile(body["post_filter"]);
            var keys = sorts.Select(searcher.CompileSort).ToList();
            foreach (var doc in index.Visible)
            {
                if (matcher(doc) is not { } score || (postFilter != null && postFilter(doc) == null) || score < minScore)
                    continue;
                hits.Add((index, doc, score, keys.Select(k => k(doc, score)).ToArray()));
            }
        }

        // Ties left after every sort key fall to index name and then SeqNo. Elasticsearch breaks
        // ties by shard and internal Lucene document order, so hits with equal keys can come back
        // in a different order than the engine would give.
        hits.Sort((a, b) =>
        {
            for (var i = 0; i < sorts.Count; i++)
            {
                var order = Searcher.CompareKeys(a.Keys[i], b.Keys[i], sorts[i]);
                if (order != 0)
                    return order;
            }
            var byIndex = string.CompareOrdinal(a.Index.Name, b.Index.Name);
            return byIndex != 0 ? byIndex : a.Doc.SeqNo.CompareTo(b.Doc.SeqNo);
        });

        var scored = !explicitSort || sorts.Any(x => x.Field == "_score") || body["track_scores"]?.GetValue<bool>() == true;
        // Only a boolean _source is honoured. Any other form, such as a field list or includes and
        // excludes, sends the whole source, where Elasticsearch would filter it.
        var sendSource = body["_source"] is not JsonValue source || !source.TryGetValue<bool>(out var wanted) || wanted;
        var page = new JsonArray();
        foreach (var hit in hits.Skip(from).Take(size))
        {
            // The version, seq_no_primary_term, explain and stored_fields keys pass the key check
            // but add nothing to a hit. Elasticsearch would add _version, _seq_no and
            // _primary_term, _explanation or fields.
            var entry = new JsonObject { ["_index"] = hit.Index.Name, ["_id"] = hit.Doc.Id, ["_score"] = scored ? hit.Score : null };
            if (sendSource)
                entry["_source"] = hit.Doc.Source.DeepClone();
            if (explicitSort)
                entry["sort"] = new JsonArray(hit.Keys.Select(Searcher.SortValue).ToArray());
            page.Add(entry);
        }

        var hitsObject = new JsonObject();
        var track = body["track_total_hits"] switch
        {
            null => 10000,
            JsonValue v when v.GetValueKind() is JsonValueKind.True or JsonValueKind.False => v.GetValue<bool>() ? int.MaxValue : -1,
            var n => (int)Searcher.Number(n)
        };
        if (track >= 0)
            hitsObject["total"] = new JsonObject { ["value"] = Math.Min(hits.Count, track), ["relation"] = hits.Count > track ? "gte" : "eq" };
        hitsObject["max_score"] = scored && page.Count > 0 ? hits.Max(h => h.Score) : null;
        hitsObject["hits"] = page;

        var response = new JsonObject
        {
            ["took"] = watch.ElapsedMilliseconds,
            ["timed_out"] = false,
            ["_shards"] = new JsonObject { ["total"] = list.Count, ["successful"] = list.Count, ["skipped"] = 0, ["failed"] = 0 },
            ["hits"] = hitsObject
        };
        // Suggestions are worked out against the first target index alone. Elasticsearch merges
        // suggestion options from every shard of all target indices.
        if (body["suggest"] is JsonObject suggest)
            response["suggest"] = first.Suggest(suggest);
        return response;
    }
}

/// <summary>Compiles queries, sorts and suggestions against one index.</summary>
internal sealed class Searcher
{
    private readonly Index index;
    private readonly DateTime now = DateTime.UtcNow;

    public Searcher(Index index) => this.index = index;

    private static EsError Parsing(string reason) => new(400, "parsing_exception", reason);

    internal static double Number(JsonNode node) =>
        double.TryParse(Cluster.Text(node), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value : throw Parsing($"[{Cluster.Text(node)}] is not a number");

    private static double Boost(JsonObject spec) => spec?["boost"] is { } boost ? Number(boost) : 1.0;

    private static void Allow(string kind, JsonObject spec, params string[] keys)
    {
        foreach (var key in spec.Select(p => p.Key).Where(k => k != "_name" && !keys.Contains(k)))
            throw Parsing($"[{kind}] query does not support [{key}]");
    }

    private Field FieldOf(string name) => index.Fields.GetValueOrDefault(name);

    /// <summary>The one field a term, terms, range, match or match_phrase query names, and what it says of it.</summary>
    private static (string Field, JsonNode Body) Single(string kind, JsonObject spec)
    {
        var fields = spec.Where(p => p.Key is not ("boost" or "_name")).ToList();
        if (fields.Count == 0)
            throw Parsing($"[{kind}] query malformed, no field specified");
        if (fields.Count > 1)
            throw Parsing($"[{kind}] query doesn't support multiple fields, found [{fields[0].Key}] and [{fields[1].Key}]");
        if (fields[0].Key.Length == 0)
            throw EsError.BadRequest("field name is null or empty");
        return (fields[0].Key, fields[0].Value);
    }

    public Query Compile(JsonNode node)
    {
        if (node is not JsonObject obj || obj.Count == 0)
            throw Parsing("query malformed, empty clause found");
        if (obj.Count > 1)
            throw Parsing($"[{obj.First().Key}] malformed query, expected [END_OBJECT] but found [FIELD_NAME]");
        var (kind, body) = obj.First();
        var spec = body as JsonObject ?? throw Parsing($"[{kind}] query malformed, no start_object after query name");
        switch (kind)
        {
            case "match_all":
                var all = Boost(spec);
                return _ => all;
            case "match_none":
                return _ => null;
            case "bool":
                return Bool(spec);
            case "constant_score":
                Allow(kind, spec, "filter", "boost");
                var filter = Compile(spec["filter"] ?? throw Parsing("[constant_score] requires a 'filter' element"));
                var constant = Boost(spec);
                return e => filter(e) != null ? constant : null;
            case "term":
            {
                var (field, value) = Single(kind, spec);
                var options = value as JsonObject;
                return Term(field, options?["value"] ?? value, options != null ? Boost(options) : 1.0);
            }
            case "terms":
            {
                var (field, value) = Single(kind, spec);
                var matchers = (value as JsonArray ?? throw Parsing("[terms] query does not support a terms lookup here"))
                    .Select(v => Term(field, v, 1.0)).ToList();
                var boost = Boost(spec);
                return e => matchers.Any(q => q(e) != null) ? boost : null;
            }
            case "range":
                return Range(spec);
            case "match":
            {
                var (field, value) = Single(kind, spec);
                var options = value as JsonObject ?? new JsonObject { ["query"] = value?.DeepClone() };
                Allow(kind, options, "query", "operator", "minimum_should_match", "fuzziness", "prefix_length", "max_expansions",
                    "fuzzy_transpositions", "fuzzy_rewrite", "zero_terms_query", "boost", "analyzer", "lenient", "auto_generate_synonyms_phrase_query");
                return Match(field, options, 1.0);
            }
            case "match_phrase":
            {
                var (field, value) = Single(kind, spec);
                var options = value as JsonObject ?? new JsonObject { ["query"] = value?.DeepClone() };
                Allow(kind, options, "query", "slop", "zero_terms_query", "boost", "analyzer");
                return Phrase(field, options, 1.0);
            }
            case "multi_match":
                return MultiMatch(spec);
            case "function_score":
                return FunctionScore(spec);
            default:
                throw Parsing($"unknown query [{kind}]");
        }
    }

    private Query Bool(JsonObject spec)
    {
        Allow("bool", spec, "must", "filter", "should", "must_not", "minimum_should_match", "boost", "adjust_pure_negative");
        List<Query> Clauses(string key) => spec[key] switch
        {
            null => new List<Query>(),
            JsonArray array => array.Select(Compile).ToList(),
            var one => new List<Query> { Compile(one) }
        };
        var must = Clauses("must");
        var filter = Clauses("filter");
        var should = Clauses("should");
        var mustNot = Clauses("must_not");
        var required = spec["minimum_should_match"] is { } msm ? MinimumShouldMatch(Cluster.Text(msm), should.Count)
            : should.Count > 0 && must.Count == 0 && filter.Count == 0 ? 1 : 0;
        var boost = Boost(spec);
        if (must.Count + filter.Count + should.Count + mustNot.Count == 0)
            return _ => boost;

        return e =>
        {
            var score = 0.0;
            foreach (var clause in must)
                if (clause(e) is { } s)
                    score += s;
                else
                    return null;
            if (filter.Any(q => q(e) == null) || mustNot.Any(q => q(e) != null))
                return null;
            var matched = 0;
            foreach (var clause in should)
                if (clause(e) is { } s)
                {
                    matched++;
                    score += s;
                }
            return matched >= required ? score * boost : null;
        };
    }

    /// <summary>Reads minimum_should_match: an integer, a percentage, either negative, or conditions such as <c>2&lt;-25%</c>.</summary>
    internal static int MinimumShouldMatch(string spec, int clauses)
    {
        spec = spec.Trim();
        if (spec.Contains('<'))
        {
            var result = clauses;
            foreach (var part in spec.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var at = part.IndexOf('<');
                if (clauses > int.Parse(part[..at], CultureInfo.InvariantCulture))
                    result = MinimumShouldMatch(part[(at + 1)..], clauses);
            }
            return result;
        }
        var negative = spec.StartsWith('-');
        var amount = Math.Abs(double.Parse(spec.TrimEnd('%'), CultureInfo.InvariantCulture));
        var count = (int)(spec.EndsWith('%') ? Math.Floor(clauses * amount / 100) : amount);
        return Math.Max(negative ? clauses - count : count, 0);
    }

    // ---- term level ----

    private Query Term(string field, JsonNode value, double boost)
    {
        var f = FieldOf(field);
        if (f == null || value == null)
            return _ => null;
        if (f.IsText)
        {
            var term = Cluster.Text(value);
            return e => TermFrequency(e, field, term) is > 0 and var tf ? Bm25(field, term, tf, e.Tokens[field].Count) * boost : null;
        }
        object wanted;
        try
        {
            wanted = Cluster.Convert(f, value, field, null);
        }
        catch (EsError)
        {
            throw new EsError(400, "query_shard_exception", $"failed to create query: For input string: \"{Cluster.Text(value)}\"",
                new JsonObject { ["index_uuid"] = index.Uuid, ["index"] = index.Name });
        }
        if (wanted == null)
            return _ => null;
        if (f.IsKeyword)
            return e => e.Values.TryGetValue(field, out var values) && values.Contains(wanted)
                ? Bm25(field, (string)wanted, values.Count(v => v.Equals(wanted)), 1) * boost : null;
        return e => e.Values.TryGetValue(field, out var values) && values.Contains(wanted) ? boost : null;
    }

    private Query Range(JsonObject spec)
    {
        var (field, body) = Single("range", spec);
        var options = body as JsonObject ?? throw Parsing("[range] query malformed, no start_object after query name");
        Allow("range", options, "gt", "gte", "lt", "lte", "format", "time_zone", "boost", "relation");
        var f = FieldOf(field);
        var boost = Boost(options);
        if (f == null)
            return _ => null;

        // The format, time_zone and relation keys pass the allowed-key check but are ignored. Date
        // bounds are parsed only with DateMath's fixed formats and rounded in UTC, where
        // Elasticsearch would use the given format and shift now and rounding by time_zone.
        var bounds = new List<(string Op, object Value)>();
        foreach (var op in new[] { "gt", "gte", "lt", "lte" })
            if (options[op] is { } bound)
                bounds.Add((op, f.IsDate ? DateMath(Cluster.Text(bound), op is "gt" or "lte")
                    : f.IsNumber ? Number(bound) : Cluster.Text(bound)));

        bool Within(object value) => bounds.All(b =>
        {
            var order = value is string text ? string.CompareOrdinal(text, (string)b.Value)
                : System.Convert.ToDouble(value, CultureInfo.InvariantCulture).CompareTo(System.Convert.ToDouble(b.Value, CultureInfo.InvariantCulture));
            return b.Op switch { "gt" => order > 0, "gte" => order >= 0, "lt" => order < 0, _ => order <= 0 };
        });

        if (f.IsText)
            return e => e.Tokens.TryGetValue(field, out var tokens) && tokens.Any(t => Within(t.Term)) ? boost : null;
        return e => e.Values.TryGetValue(field, out var values) && values.Any(Within) ? boost : null;
    }

    /// <summary>Date math such as <c>now/m</c>, <c>now-1d/d</c> or <c>2024-01-01||+1M</c>; rounding goes up for gt and lte.</summary>
    private double DateMath(string expression, bool roundUp)
    {
        DateTime anchor;
        string math;
        if (expression.StartsWith("now", StringComparison.Ordinal))
            (anchor, math) = (now, expression[3..]);
        else
        {
            var split = expression.IndexOf("||", StringComparison.Ordinal);
            var date = split >= 0 ? expression[..split] : expression;
            if (!Cluster.TryParseDate(date, out var millis))
                throw new EsError(400, "parse_exception", $"failed to parse date field [{date}] with format [strict_date_optional_time||epoch_millis]");
            (anchor, math) = (DateTime.UnixEpoch.AddMilliseconds(millis), split >= 0 ? expression[(split + 2)..] : "");
        }

        for (var i = 0; i < math.Length;)
        {
            var op = math[i++];
            if (op == '/')
            {
                var unit = math[i++];
                var start = unit switch
                {
                    'y' => new DateTime(anchor.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                    'M' => new DateTime(anchor.Year, anchor.Month, 1, 0, 0, 0, DateTimeKind.Utc),
                    'w' => anchor.Date.AddDays(-(((int)anchor.DayOfWeek + 6) % 7)),
                    'd' => anchor.Date,
                    'h' or 'H' => anchor.Date.AddHours(anchor.Hour),
                    'm' => anchor.Date.AddHours(anchor.Hour).AddMinutes(anchor.Minute),
                    's' => anchor.Date.AddHours(anchor.Hour).AddMinutes(anchor.Minute).AddSeconds(anchor.Second),
                    _ => throw new EsError(400, "parse_exception", $"rounding `/{unit}` is not supported in [{expression}]")
                };
                anchor = roundUp ? Add(start, unit, 1).AddMilliseconds(-1) : start;
            }
            else if (op is '+' or '-')
            {
                var digits = new string(math[i..].TakeWhile(char.IsDigit).ToArray());
                i += digits.Length;
                var amount = digits.Length == 0 ? 1 : int.Parse(digits, CultureInfo.InvariantCulture);
                anchor = Add(anchor, math[i++], op == '-' ? -amount : amount);
            }
            else
                throw new EsError(400, "parse_exception", $"operator not supported for date math [{expression}]");
        }
        return (anchor - DateTime.UnixEpoch).TotalMilliseconds;

        DateTime Add(DateTime date, char unit, int amount) => unit switch
        {
            'y' => date.AddYears(amount),
            'M' => date.AddMonths(amount),
            'w' => date.AddDays(7 * amount),
            'd' => date.AddDays(amount),
            'h' or 'H' => date.AddHours(amount),
            'm' => date.AddMinutes(amount),
            's' => date.AddSeconds(amount),
            _ => throw new EsError(400, "parse_exception", $"unit [{unit}] not supported for date math [{expression}]")
        };
    }

    // ---- full text ----

    private static int TermFrequency(Entry entry, string field, string term) =>
        entry.Tokens.TryGetValue(field, out var tokens) ? tokens.Count(t => t.Term == term) : 0;

    private FieldStats Stats(string field)
    {
        if (index.Cache.TryGetValue(field, out var cached))
            return (FieldStats)cached;
        var stats = new FieldStats();
        long length = 0;
        foreach (var doc in index.Visible)
        {
            IEnumerable<string> terms = doc.Tokens.TryGetValue(field, out var tokens) ? tokens.Select(t => t.Term)
                : doc.Values.TryGetValue(field, out var values) ? values.Select(v => v.ToString()) : null;
            if (terms == null)
                continue;
            var list = terms.ToList();
            stats.DocCount++;
            length += list.Count;
            foreach (var term in list.Distinct())
                stats.Frequency[term] = stats.Frequency.GetValueOrDefault(term) + 1;
        }
        stats.AverageLength = stats.DocCount == 0 ? 1 : (double)length / stats.DocCount;
        index.Cache[field] = stats;
        return stats;
    }

    /// <summary>BM25 (k1 1.2, b 0.75) as the engine scores a term; keyword fields have no length norm.</summary>
    private double Bm25(string field, string term, int frequency, int length)
    {
        var stats = Stats(field);
        var documents = stats.Frequency.GetValueOrDefault(term);
        var idf = Math.Log(1 + (stats.DocCount - documents + 0.5) / (documents + 0.5));
        // Field lengths are used exactly. Lucene stores them in a lossy one-byte norm, so scores
        // can differ slightly from the engine's, more so on long fields.
        var norm = FieldOf(field)?.IsText == true ? 1.2 * (0.25 + 0.75 * length / stats.AverageLength) : 1.2;
        return idf * frequency / (frequency + norm);
    }

    private static int Distance(string a, string b, int limit)
    {
        if (Math.Abs(a.Length - b.Length) > limit)
            return limit + 1;
        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) d[0, j] = j;
        for (var i = 1; i <= a.Length; i++)
            for (var j = 1; j <= b.Length; j++)
            {
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                // A swap of adjacent letters always counts as one edit, so fuzzy_transpositions
                // set to false has no effect here, unlike in Elasticsearch.
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
            }
        return d[a.Length, b.Length];
    }

    /// <summary>Edits allowed for a term: a number, or AUTO[:low,high] (none below low, one below high, else two).</summary>
    private static int Edits(string fuzziness, string term)
    {
        if (int.TryParse(fuzziness, out var fixedEdits))
            return Math.Min(fixedEdits, 2);
        var (low, high) = (3, 6);
        var bounds = fuzziness.ToUpperInvariant().StartsWith("AUTO:") ? fuzziness[5..].Split(',') : null;
        if (bounds is { Length: 2 })
            (low, high) = (int.Parse(bounds[0], CultureInfo.InvariantCulture), int.Parse(bounds[1], CultureInfo.InvariantCulture));
        return term.Length < low ? 0 : term.Length < high ? 1 : 2;
    }

    private Query TextTerm(string field, string term, JsonObject options)
    {
        var fuzziness = Cluster.Text(options["fuzziness"]);
        var edits = fuzziness == null ? 0 : Edits(fuzziness, term);
        if (edits == 0)
            return e => TermFrequency(e, field, term) is > 0 and var tf ? Bm25(field, term, tf, e.Tokens[field].Count) : null;

        var prefix = options["prefix_length"] is { } p ? (int)Number(p) : 0;
        var expansions = options["max_expansions"] is { } x ? (int)Number(x) : 50;
        var constant = Cluster.Text(options["fuzzy_rewrite"]) == "constant_score";
        var stats = Stats(field);
        var candidates = stats.Frequency.Keys
            .Where(k => k.Length >= prefix && term.Length >= prefix && string.CompareOrdinal(k, 0, term, 0, prefix) == 0)
            .Select(k => (Term: k, Edits: Distance(term, k, edits)))
            .Where(c => c.Edits <= edits)
            .OrderBy(c => c.Edits).ThenByDescending(c => stats.Frequency[c.Term]).Take(expansions)
            .ToList();
        return e =>
        {
            double? best = null;
            foreach (var (candidate, distance) in candidates)
                if (TermFrequency(e, field, candidate) is > 0 and var tf)
                {
                    // Each document takes its best single expansion. Elasticsearch rewrites the
                    // expansions into a boolean query whose clause scores add, with document
                    // frequencies blended across them, so a document holding several expansions
                    // scores lower here.
                    var score = constant ? 1.0 : Bm25(field, candidate, tf, e.Tokens[field].Count) * (1 - (double)distance / Math.Min(candidate.Length, term.Length));
                    best = Math.Max(best ?? 0, score);
                }
            return best;
        };
    }

    private static Query Combine(List<Query> clauses, int required, double boost) => e =>
    {
        var score = 0.0;
        var matched = 0;
        foreach (var clause in clauses)
            if (clause(e) is { } s)
            {
                matched++;
                score += s;
            }
        return matched >= required ? score * boost : null;
    };

    private int Required(JsonObject options, int clauses) =>
        string.Equals(Cluster.Text(options["operator"]), "and", StringComparison.OrdinalIgnoreCase) ? clauses
            : Math.Max(options["minimum_should_match"] is { } msm ? MinimumShouldMatch(Cluster.Text(msm), clauses) : 1, 1);

    private Query Match(string field, JsonObject options, double fieldBoost)
    {
        var text = Cluster.Text(options["query"] ?? throw Parsing("No text specified for text query"));
        var boost = Boost(options) * fieldBoost;
        if (Cluster.Text(options["analyzer"]) is { } analyzer && !Cluster.IsDefined(index, analyzer))
            throw new EsError(400, "query_shard_exception", $"[match] analyzer [{analyzer}] not found",
                new JsonObject { ["index_uuid"] = index.Uuid, ["index"] = index.Name });
        var f = FieldOf(field);
        if (f == null)
            return _ => null;
        if (!f.IsText)
            return Term(field, JsonValue.Create(text), boost);
        var terms = Analysis.Terms(text);
        if (terms.Count == 0)
            return Cluster.Text(options["zero_terms_query"]) == "all" ? _ => boost : _ => null;
        return Combine(terms.Select(t => TextTerm(field, t, options)).ToList(), Required(options, terms.Count), boost);
    }

    private Query Phrase(string field, JsonObject options, double fieldBoost)
    {
        var text = Cluster.Text(options["query"] ?? throw Parsing("No text specified for text query"));
        var boost = Boost(options) * fieldBoost;
        var f = FieldOf(field);
        if (f == null)
            return _ => null;
        if (!f.IsText)
            return Term(field, JsonValue.Create(text), boost);
        var terms = Analysis.Terms(text);
        if (terms.Count == 0)
            return Cluster.Text(options["zero_terms_query"]) == "all" ? _ => boost : _ => null;
        var slop = options["slop"] is { } s ? (int)Number(s) : 0;
        // Summing per-term BM25 with frequency 1 agrees with Lucene only when the phrase occurs
        // once, in exact order. Elasticsearch scores by phrase frequency, and a sloppy match
        // counts less for each extra move, so repeated or sloppy phrases score differently here.
        return e => e.Tokens.TryGetValue(field, out var tokens) && PhraseMatches(tokens, terms, slop)
            ? terms.Sum(t => Bm25(field, t, 1, tokens.Count)) * boost : null;
    }

    /// <summary>True when the terms stand in the field in order, or within <paramref name="slop"/> moves of it.</summary>
    private static bool PhraseMatches(List<(string Term, int Position)> tokens, List<string> terms, int slop)
    {
        var positions = terms.Select(t => tokens.Where(x => x.Term == t).Select(x => x.Position).ToList()).ToList();
        if (positions.Any(p => p.Count == 0))
            return false;
        var used = new HashSet<int>();
        return Place(0, int.MaxValue, int.MinValue);

        bool Place(int i, int low, int high)
        {
            if (i == terms.Count)
                return true;
            foreach (var position in positions[i])
            {
                var relative = position - i;
                var (l, h) = (Math.Min(low, relative), Math.Max(high, relative));
                if (h - l > slop || !used.Add(position))
                    continue;
                if (Place(i + 1, l, h))
                    return true;
                used.Remove(position);
            }
            return false;
        }
    }

    private Query BoolPrefix(string field, JsonObject options, double fieldBoost)
    {
        var text = Cluster.Text(options["query"]);
        var boost = Boost(options) * fieldBoost;
        var f = FieldOf(field);
        if (f == null)
            return _ => null;
        if (!f.IsText)
            return e => e.Values.TryGetValue(field, out var values) && values.Any(v => v.ToString().StartsWith(text, StringComparison.Ordinal)) ? boost : null;
        var terms = Analysis.Terms(text);
        if (terms.Count == 0)
            return _ => null;
        var last = terms[^1];
        var clauses = terms.Take(terms.Count - 1).Select(t => TextTerm(field, t, options)).ToList();
        clauses.Add(e => e.Tokens.TryGetValue(field, out var tokens) && tokens.Any(t => t.Term.StartsWith(last, StringComparison.Ordinal)) ? 1.0 : null);
        return Combine(clauses, Required(options, clauses.Count), boost);
    }

    private Query MultiMatch(JsonObject spec)
    {
        Allow("multi_match", spec, "query", "fields", "type", "operator", "minimum_should_match", "fuzziness", "prefix_length",
            "max_expansions", "tie_breaker", "slop", "boost", "zero_terms_query", "analyzer", "lenient", "fuzzy_rewrite",
            "fuzzy_transpositions", "auto_generate_synonyms_phrase_query");
        if (spec["query"] == null)
            throw Parsing("No text specified for multi_match query");
        var type = Cluster.Text(spec["type"]) ?? "best_fields";
        var fields = spec["fields"] switch
        {
            null => index.Fields.Where(p => p.Value.IsText || p.Value.IsKeyword).Select(p => p.Key).ToList(),
            JsonArray array => array.Select(Cluster.Text).ToList(),
            var one => new List<string> { Cluster.Text(one) }
        };
        // Field names are taken literally. A wildcard such as title* is looked up as that exact
        // name and matches nothing, where Elasticsearch expands it to every matching field.
        var perField = fields.Select(name =>
        {
            var caret = name.IndexOf('^');
            var (field, boost) = caret < 0 ? (name, 1.0) : (name[..caret], double.Parse(name[(caret + 1)..], CultureInfo.InvariantCulture));
            if (field.Length == 0)
                throw EsError.BadRequest("field name is null or empty");
            return type switch
            {
                "best_fields" or "most_fields" => Match(field, spec, boost),
                "phrase" => Phrase(field, spec, boost),
                "bool_prefix" => BoolPrefix(field, spec, boost),
                _ => throw EsError.BadRequest($"multi_match type [{type}] is not computed by this Elasticsearch stand-in")
            };
        }).ToList();
        var tie = spec["tie_breaker"] is { } t ? Number(t) : 0.0;
        var sum = type is "most_fields" or "bool_prefix";

        return e =>
        {
            var scores = perField.Select(q => q(e)).Where(s => s != null).Select(s => s.Value).ToList();
            if (scores.Count == 0)
                return null;
            return sum ? scores.Sum() : scores.Max() + tie * (scores.Sum() - scores.Max());
        };
    }

    private Query FunctionScore(JsonObject spec)
    {
        Allow("function_score", spec, "query", "functions", "boost_mode", "score_mode", "max_boost", "boost", "min_score", "weight", "field_value_factor");
        var inner = spec["query"] == null ? (_ => 1.0) : Compile(spec["query"]);
        var functionSpecs = (spec["functions"] as JsonArray)?.Select(f => f as JsonObject ?? throw Parsing("[function_score] malformed query, expected a [START_OBJECT]")).ToList()
            ?? new List<JsonObject>();
        if (spec["field_value_factor"] != null || spec["weight"] != null)
            functionSpecs.Add(new JsonObject { ["field_value_factor"] = spec["field_value_factor"]?.DeepClone(), ["weight"] = spec["weight"]?.DeepClone() });

        var functions = functionSpecs.Select(function =>
        {
            foreach (var key in function.Select(p => p.Key).Where(k => k is not ("filter" or "weight" or "field_value_factor")))
                throw Parsing($"function_score query does not support [{key}]");
            var filter = function["filter"] == null ? null : Compile(function["filter"]);
            double? weight = function["weight"] is { } w ? Number(w) : null;
            Func<Entry, double> value = _ => weight ?? 1.0;
            if (function["field_value_factor"] is JsonObject factor)
            {
                var field = Cluster.Text(factor["field"]) ?? throw Parsing("[field_value_factor] requires a [field]");
                var multiplier = factor["factor"] is { } fm ? Number(fm) : 1.0;
                var modifier = Cluster.Text(factor["modifier"]) ?? "none";
                double? missing = factor["missing"] is { } mv ? Number(mv) : null;
                value = e =>
                {
                    var raw = e.Values.TryGetValue(field, out var values) && values.Count > 0
                        ? values.Min(v => v is bool b ? (b ? 1.0 : 0.0) : System.Convert.ToDouble(v, CultureInfo.InvariantCulture))
                        : missing ?? throw EsError.BadRequest($"Missing value for field [{field}]");
                    var x = multiplier * raw;
                    // Negative, infinite or NaN results are used as they are. Elasticsearch
                    // rejects a field_value_factor result that is negative or not a real number.
                    var modified = modifier switch
                    {
                        "none" => x, "log" => Math.Log10(x), "log1p" => Math.Log10(x + 1), "log2p" => Math.Log10(x + 2),
                        "ln" => Math.Log(x), "ln1p" => Math.Log(x + 1), "ln2p" => Math.Log(x + 2), "square" => x * x,
                        "sqrt" => Math.Sqrt(x), "reciprocal" => 1 / x,
                        _ => throw Parsing($"Illegal modifier: {modifier}")
                    };
                    return modified * (weight ?? 1.0);
                };
            }
            return (Filter: filter, Value: value);
        }).ToList();

        var scoreMode = Cluster.Text(spec["score_mode"]) ?? "multiply";
        var boostMode = Cluster.Text(spec["boost_mode"]) ?? "multiply";
        var maxBoost = spec["max_boost"] is { } mb ? Number(mb) : double.MaxValue;
        double? minScore = spec["min_score"] is { } ms ? Number(ms) : null;
        var boost = Boost(spec);

        return e =>
        {
            if (inner(e) is not { } query)
                return null;
            var values = functions.Where(f => f.Filter == null || f.Filter(e) != null).Select(f => f.Value(e)).ToList();
            var combined = values.Count == 0 ? 1.0 : scoreMode switch
            {
                "sum" => values.Sum(),
                "avg" => values.Average(),
                "first" => values[0],
                "max" => values.Max(),
                "min" => values.Min(),
                _ => values.Aggregate(1.0, (a, b) => a * b)
            };
            combined = Math.Min(combined, maxBoost);
            var score = boostMode switch
            {
                "replace" => combined,
                "sum" => query + combined,
                "avg" => (query + combined) / 2,
                "max" => Math.Max(query, combined),
                "min" => Math.Min(query, combined),
                _ => query * combined
            } * boost;
            return score < minScore ? null : score;
        };
    }

    // ---- sorting ----

    internal static List<SortSpec> ParseSort(JsonNode node)
    {
        var specs = new List<SortSpec>();
        foreach (var item in node switch { null => new JsonArray(), JsonArray array => array, var one => new JsonArray(one.DeepClone()) })
        {
            if (item is JsonValue name)
            {
                var field = Cluster.Text(name);
                specs.Add(new SortSpec(field, field == "_score", null, null, null, null, null));
                continue;
            }
            if (item is not JsonObject obj || obj.Count != 1)
                throw Parsing("malformed sort format, within the sort array, an object, or an actual string are allowed");
            var (key, value) = obj.First();
            var options = value as JsonObject ?? new JsonObject { ["order"] = value?.DeepClone() };
            foreach (var option in options.Select(p => p.Key).Where(k => k is not ("order" or "mode" or "missing" or "nested" or "unmapped_type" or "numeric_type" or "format")))
                throw new EsError(400, "x_content_parse_exception", $"[1:1] [field_sort] unknown field [{option}]");
            var order = Cluster.Text(options["order"]) ?? (key == "_score" ? "desc" : "asc");
            if (order is not ("asc" or "desc"))
                throw EsError.BadRequest($"Unknown SortOrder [{order}]");
            string nestedPath = null;
            JsonNode nestedFilter = null;
            if (options["nested"] is JsonObject nested)
            {
                foreach (var option in nested.Select(p => p.Key).Where(k => k is not ("path" or "filter" or "max_children" or "nested")))
                    throw new EsError(400, "x_content_parse_exception", $"[1:1] [nested] unknown field [{option}]");
                nestedPath = Cluster.Text(nested["path"]) ?? throw EsError.BadRequest("Nested path is not specified");
                nestedFilter = nested["filter"];
            }
            specs.Add(new SortSpec(key, order == "desc", Cluster.Text(options["mode"]), options["missing"], nestedPath, nestedFilter, Cluster.Text(options["unmapped_type"])));
        }
        return specs;
    }

    /// <summary>The sort key of a document: a double, a string, or null when it has no value.</summary>
    public Func<Doc, double, object> CompileSort(SortSpec spec)
    {
        switch (spec.Field)
        {
            case "_score":
                return (_, score) => score;
            case "_id":
                // As in Elasticsearch 8, where field data on _id is off unless a cluster setting turns it on.
                throw EsError.BadRequest("Fielddata access on the _id field is disallowed, you can re-enable it by updating the dynamic cluster setting: indices.id_field_data.enabled");
            case "_doc":
                // _doc sorts by SeqNo, the order in which writes were applied. In Elasticsearch,
                // _doc follows the internal Lucene document order within each shard.
                return (doc, _) => (double)doc.SeqNo;
        }

        var field = FieldOf(spec.Field);
        if (field == null)
        {
            if (spec.UnmappedType != null || index.Name.Length == 0)
                return (_, _) => null;
            throw new EsError(400, "query_shard_exception", $"No mapping found for [{spec.Field}] in order to sort on",
                new JsonObject { ["index_uuid"] = index.Uuid, ["index"] = index.Name });
        }
        if (field.IsText)
            throw EsError.BadRequest($"Fielddata is disabled on [{spec.Field}] in [{index.Name}]. Text fields are not optimised for operations that require per-document field data like aggregations and sorting, so these operations are disabled by default. Please use a keyword field instead. Alternatively, set fielddata=true on [{spec.Field}] in order to load field data by uninverting the inverted index. Note that this can use significant memory.");
        if (index.NestedPathOf(spec.Field) != null && spec.NestedPath == null)
            throw EsError.BadRequest($"it is mandatory to set the [nested] context on the nested sort field: [{spec.Field}].");

        var filter = spec.NestedFilter == null ? null : Compile(spec.NestedFilter);
        var mode = spec.Mode ?? (spec.Descending ? "max" : "min");
        object missing = spec.Missing == null || Cluster.Text(spec.Missing) is "_last" or "_first" ? null : Key(Cluster.Convert(field, spec.Missing, spec.Field, null));

        return (doc, _) =>
        {
            IEnumerable<Entry> entries = spec.NestedPath == null ? new[] { doc }
                : doc.Nested.TryGetValue(spec.NestedPath, out var nested) ? nested.Where(n => filter == null || filter(n) != null) : Array.Empty<Entry>();
            var values = entries.SelectMany(e => e.Values.TryGetValue(spec.Field, out var v) ? v : new List<object>()).Select(Key).ToList();
            if (values.Count == 0)
                return missing;
            if (values[0] is string)
                return mode == "max" ? values.Cast<string>().Max(StringComparer.Ordinal) : values.Cast<string>().Min(StringComparer.Ordinal);
            var numbers = values.Cast<double>().OrderBy(v => v).ToList();
            return mode switch
            {
                "max" => numbers[^1],
                "sum" => numbers.Sum(),
                "avg" => numbers.Average(),
                "median" => numbers.Count % 2 == 1 ? numbers[numbers.Count / 2] : (numbers[numbers.Count / 2 - 1] + numbers[numbers.Count / 2]) / 2,
                _ => numbers[0]
            };
        };

        static object Key(object value) => value is bool b ? (b ? 1.0 : 0.0) : value;
    }

    internal static int CompareKeys(object a, object b, SortSpec spec)
    {
        if (a == null || b == null)
        {
            if (a == b)
                return 0;
            var first = Cluster.Text(spec.Missing) == "_first";
            return (a == null) == first ? -1 : 1;
        }
        var order = a is string x ? string.CompareOrdinal(x, (string)b) : ((double)a).CompareTo((double)b);
        return spec.Descending ? -order : order;
    }

    internal static JsonNode SortValue(object key) => key switch
    {
        null => null,
        string text => text,
        double d when d == Math.Floor(d) && Math.Abs(d) < 9e15 => (long)d,
        double d => d,
        _ => JsonValue.Create(key.ToString())
    };

    // ---- phrase suggester ----

    public JsonObject Suggest(JsonObject spec)
    {
        var globalText = Cluster.Text(spec["text"]);
        var result = new JsonObject();
        foreach (var (name, node) in spec.Where(p => p.Key != "text"))
        {
            var suggestion = node as JsonObject ?? throw Parsing($"suggestion [{name}] must be an object");
            var text = Cluster.Text(suggestion["text"]) ?? globalText ?? throw EsError.BadRequest("The required text option is missing");
            result[name] = suggestion["phrase"] is JsonObject phrase
                ? PhraseSuggest(text, phrase)
                : throw EsError.BadRequest($"suggester [{suggestion.FirstOrDefault(p => p.Key != "text").Key}] is not computed by this Elasticsearch stand-in");
        }
        return result;
    }

    /// <summary>
    /// Corrects the text term by term from the terms the generator fields hold (edit distance, same first letters),
    /// scores each phrase by the terms' document frequencies in the phrase field, keeps those scoring above the text
    /// itself, and with collate keeps those whose rendered query matches a document.
    /// </summary>
    private JsonArray PhraseSuggest(string text, JsonObject phrase)
    {
        var field = Cluster.Text(phrase["field"]) ?? throw EsError.BadRequest("the required field option is missing");
        var size = phrase["size"] is { } s ? (int)Number(s) : 5;
        var maxErrors = phrase["max_errors"] is { } me ? Number(me) : 1.0;
        var confidence = phrase["confidence"] is { } c ? Number(c) : 1.0;
        // Only field, suggest_mode, max_edits, prefix_length, min_word_length and size are read
        // from a generator, and the phrase options gram_size, real_word_error_likelihood,
        // smoothing and highlight are ignored. No highlighted text is returned, and no shingle
        // language model is used as in Elasticsearch.
        var generators = (phrase["direct_generator"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject> { new() { ["field"] = field } };

        var terms = Analysis.Terms(text);
        var language = Stats(field);
        double Probability(string term) => (language.Frequency.GetValueOrDefault(term) + 0.5) / (language.DocCount + 1.0);

        var candidates = terms.Select(term =>
        {
            var options = new List<(string Term, double Score)> { (term, Probability(term)) };
            foreach (var generator in generators)
            {
                var stats = Stats(Cluster.Text(generator["field"]) ?? field);
                var mode = Cluster.Text(generator["suggest_mode"]) ?? "missing";
                var maxEdits = generator["max_edits"] is { } e ? (int)Number(e) : 2;
                var prefix = generator["prefix_length"] is { } p ? (int)Number(p) : 1;
                var minLength = generator["min_word_length"] is { } ml ? (int)Number(ml) : 4;
                var count = generator["size"] is { } gs ? (int)Number(gs) : 5;
                var known = stats.Frequency.GetValueOrDefault(term);
                if (term.Length < minLength || (mode == "missing" && known > 0))
                    continue;
                foreach (var (candidate, edits) in stats.Frequency.Keys
                             .Where(k => k != term && k.Length >= prefix && term.Length >= prefix && string.CompareOrdinal(k, 0, term, 0, prefix) == 0)
                             .Where(k => mode != "popular" || stats.Frequency[k] > known)
                             .Select(k => (k, Distance(term, k, maxEdits))).Where(x => x.Item2 <= maxEdits)
                             .OrderBy(x => x.Item2).ThenByDescending(x => stats.Frequency[x.k]).Take(count))
                    if (options.All(o => o.Term != candidate))
                        options.Add((candidate, Probability(candidate) * (1 - (double)edits / Math.Max(term.Length, candidate.Length))));
            }
            return options;
        }).ToList();

        var allowedErrors = maxErrors >= 1 ? (int)maxErrors : Math.Max(1, (int)(maxErrors * terms.Count));
        var baseline = candidates.Aggregate(1.0, (score, options) => score * options[0].Score);
        var found = new List<(string Text, double Score)>();
        Expand(0, new List<string>(), 1.0, 0);

        var collate = phrase["collate"] as JsonObject;
        var entryOptions = new JsonArray();
        foreach (var (suggestion, score) in found.OrderByDescending(f => f.Score).ThenBy(f => f.Text, StringComparer.Ordinal))
        {
            if (entryOptions.Count >= size)
                break;
            var option = new JsonObject { ["text"] = suggestion, ["score"] = Math.Pow(score, 1.0 / Math.Max(terms.Count, 1)) };
            if (collate != null)
            {
                var matches = CollateMatches(collate, suggestion);
                if (collate["prune"]?.GetValue<bool>() == true)
                    option["collate_match"] = matches;
                else if (!matches)
                    continue;
            }
            entryOptions.Add(option);
        }
        return new JsonArray(new JsonObject { ["text"] = text, ["offset"] = 0, ["length"] = text.Length, ["options"] = entryOptions });

        void Expand(int i, List<string> chosen, double score, int errors)
        {
            if (found.Count >= 1000)
                return;
            if (i == candidates.Count)
            {
                if (errors > 0 && score > baseline * confidence)
                    found.Add((string.Join(' ', chosen), score));
                return;
            }
            for (var k = 0; k < candidates[i].Count; k++)
            {
                if (k > 0 && errors >= allowedErrors)
                    break;
                chosen.Add(candidates[i][k].Term);
                Expand(i + 1, chosen, score * candidates[i][k].Score, errors + (k > 0 ? 1 : 0));
                chosen.RemoveAt(chosen.Count - 1);
            }
        }
    }

    /// <summary>Renders the collate query template with the suggestion and params, then tells whether any document matches it.</summary>
    private bool CollateMatches(JsonObject collate, string suggestion)
    {
        var template = collate["query"] is JsonObject query ? query["source"] ?? query : throw EsError.BadRequest("[collate] requires a query");
        var source = template is JsonValue textTemplate ? Cluster.Text(textTemplate) : template.ToJsonString();
        var values = new Dictionary<string, string> { ["suggestion"] = suggestion };
        foreach (var (key, value) in collate["params"] as JsonObject ?? new JsonObject())
            values[key] = Cluster.Text(value);
        // Only plain {{name}} placeholders are filled, with JSON-escaped text, and an unknown name
        // renders as nothing. Mustache sections such as {{#toJson}} are left as they are, where
        // Elasticsearch renders the full Mustache template.
        var rendered = Regex.Replace(source, @"\{\{\s*([\w.]+)\s*\}\}",
            m => values.TryGetValue(m.Groups[1].Value, out var value) ? JsonEncodedText.Encode(value ?? "").ToString() : "");
        var matcher = Compile(Cluster.ParseObject(rendered));
        return index.Visible.Any(d => matcher(d) != null);
    }
}
