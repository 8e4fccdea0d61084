using System.Text.Json.Nodes;
using System.Globalization;

namespace MelveVo.Plugin.Search.Elastic.Services.Query;

/// <summary>
/// Tiny helpers for composing Elasticsearch Query DSL JSON fragments as <see cref="JsonNode"/>s.
/// </summary>
public static class QueryDsl
{
    /// <summary><c>{ term: { field: value } }</c>.</summary>
    public static JsonObject Term(string field, JsonNode value) =>
        new()
        {
            ["term"] = new JsonObject { [field] = value }
        };

    /// <summary><c>{ terms: { field: [ ... ] } }</c> for int values.</summary>
    public static JsonObject Terms(string field, IEnumerable<int> values) =>
        new()
        {
            ["terms"] = new JsonObject { [field] = IntArray(values) }
        };

    /// <summary><c>{ terms: { field: [ ... ], boost: x } }</c> for string values.</summary>
    public static JsonObject Terms(string field, IEnumerable<string> values, double boost = 0)
    {
        var array = new JsonArray();
        foreach (var item in values ?? Enumerable.Empty<string>())
            array.Add(item);

        var inner = new JsonObject { [field] = array };
        if (boost > 0)
            inner["boost"] = boost;

        return new JsonObject { ["terms"] = inner };
    }

    /// <summary><c>{ range: { field: { op: value } } }</c> with a single bound.</summary>
    public static JsonObject Range(string field, string op, JsonNode value) =>
        new()
        {
            ["range"] = new JsonObject
            {
                [field] = new JsonObject { [op] = value }
            }
        };

    /// <summary><c>{ range: { field: bounds } }</c> for a preassembled bounds object.</summary>
    public static JsonObject Range(string field, JsonObject bounds) =>
        new()
        {
            ["range"] = new JsonObject { [field] = bounds }
        };

    /// <summary>
    /// Builds a <c>bool</c> query body from <c>filter</c> / <c>must</c> / <c>should</c> / <c>must_not</c> clauses.
    /// Empty arrays are dropped; only <c>should</c> gets <c>minimum_should_match</c> when non-zero.
    /// </summary>
    public static JsonObject Bool(
        JsonArray filter = null,
        JsonArray must = null,
        JsonArray should = null,
        JsonArray mustNot = null,
        int minimumShouldMatch = 0)
    {
        var body = new JsonObject();

        if (filter != null && filter.Count > 0) body["filter"] = filter;
        if (must != null && must.Count > 0) body["must"] = must;
        if (should != null && should.Count > 0)
        {
            body["should"] = should;
            if (minimumShouldMatch > 0) body["minimum_should_match"] = minimumShouldMatch;
        }
        if (mustNot != null && mustNot.Count > 0) body["must_not"] = mustNot;

        return new JsonObject { ["bool"] = body };
    }

    /// <summary><c>{ constant_score: { filter: clause, boost } }</c>.</summary>
    public static JsonObject ConstantScore(JsonNode filter, double boost) =>
        new()
        {
            ["constant_score"] = new JsonObject { ["filter"] = filter, ["boost"] = boost }
        };

    /// <summary>
    /// <c>{ match: { field: query } }</c>, adding optional <c>operator</c> / <c>analyzer</c> /
    /// <c>boost</c> / <c>minimum_should_match</c> / <c>zero_terms_query</c>.
    /// </summary>
    public static JsonObject Match(
        string field,
        string text,
        bool operatorAnd = false,
        double boost = 0,
        string analyzer = null,
        string minimumShouldMatch = null,
        bool zeroTermsAll = false)
    {
        var match = new JsonObject { ["query"] = text };
        if (operatorAnd) match["operator"] = "and";
        if (!string.IsNullOrEmpty(analyzer)) match["analyzer"] = analyzer;
        if (!string.IsNullOrEmpty(minimumShouldMatch)) match["minimum_should_match"] = minimumShouldMatch;
        if (zeroTermsAll) match["zero_terms_query"] = "all";
        if (boost > 0) match["boost"] = boost;

        return new JsonObject { ["match"] = new JsonObject { [field] = match } };
    }

    /// <summary>
    /// <c>{ match_phrase: { field: { query, slop, boost } } }</c>, adding the optional values when set.
    /// </summary>
    public static JsonObject MatchPhrase(
        string field,
        string text,
        int slop = 0,
        double boost = 0,
        bool zeroTermsAll = false)
    {
        var match = new JsonObject { ["query"] = text };
        if (slop > 0) match["slop"] = slop;
        if (zeroTermsAll) match["zero_terms_query"] = "all";
        if (boost > 0) match["boost"] = boost;

        return new JsonObject { ["match_phrase"] = new JsonObject { [field] = match } };
    }

    /// <summary><c>{ match_all: {} }</c>.</summary>
    public static JsonObject MatchAll() =>
        new() { ["match_all"] = new JsonObject() };

    /// <summary>A <see cref="JsonArray"/> of ints.</summary>
    public static JsonArray IntArray(IEnumerable<int> values)
    {
        var array = new JsonArray();
        foreach (var item in values ?? Enumerable.Empty<int>())
            array.Add(item);
        return array;
    }

    /// <summary>
    /// Formats a decimal boost with invariant culture.
    /// </summary>
    public static string FormatBoost(decimal boost) => boost.ToString("0.####", CultureInfo.InvariantCulture);
}
