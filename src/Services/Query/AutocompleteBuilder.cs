using System.Globalization;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Search.Elastic.Services.Index;

namespace MelveVo.Plugin.Search.Elastic.Services.Query;

/// <summary>
/// Builds the dropdown autocomplete query: prefix matching of the typed words
/// in one language's fields, measurement units written with or without a
/// separator, plus the compact and code matches.
/// </summary>
public static class AutocompleteBuilder
{
    #region Fields

    private const double ExactBoost = 3.0;
    private const double PrefixBoost = 2.0;
    private const double SkuBoost = 100.0;
    private const double EveryWordBoost = 10.0;

    #endregion

    #region Clause helpers

    private static string BoostedField(string field, double boost)
    {
        return field + "^" + boost.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private static JsonObject MultiMatchPrefixClause(string text, string primaryField, string secondaryField, bool fuzzy)
    {
        JsonObject multiMatch = new()
        {
            ["query"] = text,
            ["type"] = "bool_prefix",
            ["operator"] = "and",
            ["fields"] = new JsonArray
            {
                BoostedField(primaryField, ExactBoost),
                BoostedField(secondaryField, PrefixBoost)
            }
        };
        if (fuzzy)
            multiMatch["fuzziness"] = "AUTO";

        return new JsonObject { ["multi_match"] = multiMatch };
    }

    private static JsonObject MultiMatchPhraseClause(string text, string primaryField, string secondaryField)
    {
        return new JsonObject
        {
            ["multi_match"] = new JsonObject
            {
                ["query"] = text,
                ["type"] = "phrase",
                ["fields"] = new JsonArray
                {
                    BoostedField(primaryField, ExactBoost),
                    BoostedField(secondaryField, PrefixBoost)
                }
            }
        };
    }

    private static JsonObject? UnitWordClause(string word, LanguageFields lang, string unitTokens)
    {
        if (!QueryNormalizer.TrySplitUnitWord(word, unitTokens, out string value, out string unit, out bool isPrefix))
            return null;

        if (!isPrefix)
            return MultiMatchPhraseClause(value + " " + unit, lang.Name, lang.SearchText);

        return MultiMatchPrefixClause(value + unit, lang.NamePrefix, lang.SearchTextPrefix, fuzzy: false);
    }

    private static JsonObject WordClause(string word, LanguageFields lang, string unitTokens)
    {
        JsonArray branches =
        [
            MultiMatchPrefixClause(word, lang.Name, lang.SearchText, fuzzy: true),
            MultiMatchPrefixClause(word, lang.NamePrefix, lang.SearchTextPrefix, fuzzy: false)
        ];
        JsonObject? unitClause = UnitWordClause(word, lang, unitTokens);
        if (unitClause is not null)
            branches.Add(unitClause);

        return QueryDsl.Bool(should: branches, minimumShouldMatch: 1);
    }

    private static JsonObject WordsClause(IList<string> words, LanguageFields lang, string unitTokens)
    {
        if (words.Count == 1)
            return WordClause(words[0], lang, unitTokens);

        JsonArray wordClauses = [];
        foreach (string word in words)
            wordClauses.Add(WordClause(word, lang, unitTokens));

        JsonArray choices =
        [
            QueryDsl.Bool(must: wordClauses),
            MultiMatchPrefixClause(string.Join(" ", words), lang.Name, lang.SearchText, fuzzy: true)
        ];
        return QueryDsl.Bool(should: choices, minimumShouldMatch: 1);
    }

    private static JsonObject WithLeadingWords(IList<string> leadingWords, JsonObject lastClause, LanguageFields lang, string unitTokens)
    {
        if (leadingWords.Count == 0)
            return lastClause;

        JsonArray bothParts = [WordsClause(leadingWords, lang, unitTokens), lastClause];
        return QueryDsl.Bool(must: bothParts);
    }

    /// <summary>
    /// Joins a next-to-last word ending in a digit with a last word that is a
    /// partial unit ("2 g" becomes "2g"); null when that does not apply.
    /// </summary>
    private static string? JoinedPartialUnit(IList<string> words, string unitTokens)
    {
        if (words.Count < 2)
            return null;

        string previous = words[words.Count - 2];
        if (!char.IsAsciiDigit(previous[previous.Length - 1]))
            return null;

        string last = words[words.Count - 1];
        if (!QueryNormalizer.IsPartialUnit(last, unitTokens))
            return null;

        return previous + last;
    }

    /// <summary>
    /// One language's prefix clause: the leading words matched whole and the
    /// last word as a prefix, and for a trailing partial unit also the ordering
    /// that writes it joined to its value.
    /// </summary>
    private static JsonObject? PrefixClause(NormalizedQuery query, int languageId, string unitTokens)
    {
        IList<string> items = QueryNormalizer.GetWords(query, unitTokens);
        if (items.Count == 0)
            return null;

        LanguageFields lang = new(languageId);

        string word = items[items.Count - 1];
        JsonArray branches =
        [
            MultiMatchPrefixClause(word, lang.NamePrefix, lang.SearchTextPrefix, fuzzy: false),
            MultiMatchPrefixClause(word, lang.Name, lang.SearchText, fuzzy: false)
        ];
        JsonObject? unitClause = UnitWordClause(word, lang, unitTokens);
        if (unitClause is not null)
            branches.Add(unitClause);

        JsonObject lastClause = QueryDsl.Bool(should: branches, minimumShouldMatch: 1);
        JsonObject plain = WithLeadingWords(items.Take(items.Count - 1).ToList(), lastClause, lang, unitTokens);

        string? joined = JoinedPartialUnit(items, unitTokens);
        if (joined is null)
            return plain;

        JsonObject joinedClause = WithLeadingWords(
            items.Take(items.Count - 2).ToList(),
            MultiMatchPrefixClause(joined, lang.NamePrefix, lang.SearchTextPrefix, fuzzy: false),
            lang,
            unitTokens);

        return QueryDsl.Bool(should: [plain, joinedClause], minimumShouldMatch: 1);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Builds the autocomplete query for one language.
    /// </summary>
    /// <param name="query">Normalized search query.</param>
    /// <param name="languageId">The language whose fields are searched.</param>
    /// <param name="filters">Filter clauses applied to the query.</param>
    /// <param name="unitTokens">The measurement-unit tokens the search recognizes.</param>
    /// <returns>The bool query.</returns>
    public static JsonObject BuildQuery(NormalizedQuery query, int languageId, JsonArray filters, string unitTokens)
    {
        string compact = query.Compact ?? string.Empty;
        JsonArray should = [];

        JsonObject? prefixClause = PrefixClause(query, languageId, unitTokens);
        if (prefixClause is not null)
            should.Add(prefixClause);

        if (compact.Length >= 2)
        {
            should.Add(QueryDsl.ConstantScore(
                QueryDsl.Terms(IndexFields.Codes, new[] { compact }), SkuBoost));
        }

        if (query.LooksLikeCode && compact.Length >= 3)
        {
            should.Add(QueryDsl.ConstantScore(QueryDsl.Match(IndexFields.CodesPrefix, compact), EveryWordBoost));
        }

        if (should.Count == 0)
            should.Add(new JsonObject { ["match_none"] = new JsonObject() });

        return QueryDsl.Bool(
            filter: filters,
            must: new JsonArray { QueryDsl.Bool(should: should, minimumShouldMatch: 1) });
    }

    #endregion

    #region Nested classes

    private sealed class LanguageFields
    {
        public LanguageFields(int languageId)
        {
            Name = IndexFields.Lang(IndexFields.Name, languageId);
            SearchText = IndexFields.Lang(IndexFields.All, languageId);
            NamePrefix = IndexFields.Sub(Name, IndexFields.SubAutocomplete);
            SearchTextPrefix = IndexFields.Sub(SearchText, IndexFields.SubAutocomplete);
        }

        public string Name { get; }

        public string SearchText { get; }

        public string NamePrefix { get; }

        public string SearchTextPrefix { get; }
    }

    #endregion
}
