/*
 * Builds the Elasticsearch bool query behind the autocomplete dropdown for one language, as a
 * JsonObject. BuildQuery gathers up to three alternatives, of which at least one must match: a
 * prefix clause built from the query's words, an exact match on the codes field, and a prefix
 * match on the codes prefix field. The filters go into filter context. PrefixClause treats the
 * last word as the one still being typed, and adds a joined form when a number is followed by a
 * partial unit. LanguageFields derives the four per-language field names used by every clause.
 */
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

    /// <summary>
    /// Name hits weigh 1.5 times search-text hits in every multi_match built here.
    /// </summary>
    private const double NameFieldBoost = 3.0;
    private const double SearchTextFieldBoost = 2.0;
    /// <summary>
    /// Both code boosts become the fixed scores of constant_score clauses in BuildQuery, so an
    /// exact code hit scores ten times a code prefix hit.
    /// </summary>
    private const double ExactCodeBoost = 100.0;
    private const double CodePrefixBoost = 10.0;

    #endregion

    #region Clause helpers

    private static string BoostedField(string field, double boost)
    {
        // Invariant culture with "0.###" keeps the Elasticsearch field^boost syntax readable in
        // any culture: 3.0 gives "name^3" and 1.25 gives "x^1.25", never "x^1,25".
        return field + "^" + boost.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// With bool_prefix and operator "and", every term of the text must occur and the final term
    /// matches as a prefix; the primary field is weighted at 3 and the secondary at 2.
    /// </summary>
    private static JsonObject MultiMatchPrefixClause(string text, string primaryField, string secondaryField, bool fuzzy)
    {
        JsonObject multiMatch = new()
        {
            ["query"] = text,
            ["type"] = "bool_prefix",
            ["operator"] = "and",
            ["fields"] = new JsonArray
            {
                BoostedField(primaryField, NameFieldBoost),
                BoostedField(secondaryField, SearchTextFieldBoost)
            }
        };
        // Callers pass fuzzy only for the plain fields; the autocomplete subfields are always
        // matched exactly.
        if (fuzzy)
            multiMatch["fuzziness"] = "AUTO";

        return new JsonObject { ["multi_match"] = multiMatch };
    }

    /// <summary>
    /// Phrase type requires the terms to appear adjacent and in order, so "2 g" does not match a
    /// "g" that appears far from a "2".
    /// </summary>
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
                    BoostedField(primaryField, NameFieldBoost),
                    BoostedField(secondaryField, SearchTextFieldBoost)
                }
            }
        };
    }

    /// <summary>
    /// Returns null when QueryNormalizer cannot split the word into a value and a unit. The
    /// hyphenated flag picks the form: without it the parts are searched as an ordered two-term
    /// phrase on the plain fields, with it they are concatenated and prefix-matched on the
    /// autocomplete subfields.
    /// </summary>
    private static JsonObject? UnitWordClause(string word, LanguageFields fields, string unitTokens)
    {
        if (!QueryNormalizer.TrySplitUnitWord(word, unitTokens, out string value, out string unit, out bool hyphenated))
            return null;

        if (!hyphenated)
            return MultiMatchPhraseClause(value + " " + unit, fields.Name, fields.SearchText);

        return MultiMatchPrefixClause(value + unit, fields.NamePrefix, fields.SearchTextPrefix, fuzzy: false);
    }

    /// <summary>
    /// A single word matches when any one branch does: a fuzzy prefix on the plain fields, an exact
    /// prefix on the autocomplete subfields, or the unit form when the word splits.
    /// </summary>
    private static JsonObject WordClause(string word, LanguageFields fields, string unitTokens)
    {
        JsonArray branches =
        [
            MultiMatchPrefixClause(word, fields.Name, fields.SearchText, fuzzy: true),
            MultiMatchPrefixClause(word, fields.NamePrefix, fields.SearchTextPrefix, fuzzy: false)
        ];
        JsonObject? unitClause = UnitWordClause(word, fields, unitTokens);
        if (unitClause is not null)
            branches.Add(unitClause);

        return QueryDsl.Bool(should: branches, minimumShouldMatch: 1);
    }

    private static JsonObject WordsClause(IList<string> words, LanguageFields fields, string unitTokens)
    {
        // A single word needs no either-or wrapper.
        if (words.Count == 1)
            return WordClause(words[0], fields, unitTokens);

        JsonArray wordClauses = [];
        foreach (string word in words)
            wordClauses.Add(WordClause(word, fields, unitTokens));

        // Several words match either when each word matches on its own, in any field and order, or
        // when the whole joined text matches as one fuzzy bool_prefix.
        JsonArray choices =
        [
            QueryDsl.Bool(must: wordClauses),
            MultiMatchPrefixClause(string.Join(" ", words), fields.Name, fields.SearchText, fuzzy: true)
        ];
        return QueryDsl.Bool(should: choices, minimumShouldMatch: 1);
    }

    private static JsonObject WithLeadingWords(IList<string> leadingWords, JsonObject lastClause, LanguageFields fields, string unitTokens)
    {
        // With no leading words the last word's clause stands alone; otherwise both parts are
        // required.
        if (leadingWords.Count == 0)
            return lastClause;

        JsonArray bothParts = [WordsClause(leadingWords, fields, unitTokens), lastClause];
        return QueryDsl.Bool(must: bothParts);
    }

    /// <summary>
    /// Joins a next-to-last word ending in a digit with a last word that is a
    /// partial unit ("2 g" becomes "2g"); null when that does not apply.
    /// </summary>
    private static string? JoinedPartialUnit(IList<string> words, string unitTokens)
    {
        // Needs at least two words: a number and a following unit.
        if (words.Count < 2)
            return null;

        string previous = words[words.Count - 2];
        // For words ["milk", "2", "g"], "2" ends in a digit, so if "g" is a partial unit the
        // result is "2g".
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
        IList<string> words = QueryNormalizer.GetWords(query, unitTokens);
        // Returns null with no words, so BuildQuery leaves the prefix clause out.
        if (words.Count == 0)
            return null;

        LanguageFields fields = new(languageId);

        // The last word is still being typed, so unlike WordClause neither branch here is fuzzy.
        string word = words[words.Count - 1];
        JsonArray branches =
        [
            MultiMatchPrefixClause(word, fields.NamePrefix, fields.SearchTextPrefix, fuzzy: false),
            MultiMatchPrefixClause(word, fields.Name, fields.SearchText, fuzzy: false)
        ];
        JsonObject? unitClause = UnitWordClause(word, fields, unitTokens);
        if (unitClause is not null)
            branches.Add(unitClause);

        JsonObject lastClause = QueryDsl.Bool(should: branches, minimumShouldMatch: 1);
        JsonObject plain = WithLeadingWords(words.Take(words.Count - 1).ToList(), lastClause, fields, unitTokens);

        // For ["milk", "2", "g"], the joined form requires "milk" plus a prefix match of "2g".
        string? joined = JoinedPartialUnit(words, unitTokens);
        if (joined is null)
            return plain;

        JsonObject joinedClause = WithLeadingWords(
            words.Take(words.Count - 2).ToList(),
            MultiMatchPrefixClause(joined, fields.NamePrefix, fields.SearchTextPrefix, fuzzy: false),
            fields,
            unitTokens);

        // Either the spaced or the joined ordering is enough.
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
        // A null Compact becomes empty, which fails both length checks and skips both code
        // clauses.
        string compact = query.Compact ?? string.Empty;
        JsonArray should = [];

        JsonObject? prefixClause = PrefixClause(query, languageId, unitTokens);
        if (prefixClause is not null)
            should.Add(prefixClause);

        // Exact code lookup starts at two characters.
        if (compact.Length >= 2)
        {
            should.Add(QueryDsl.ConstantScore(
                QueryDsl.Terms(IndexFields.Codes, new[] { compact }), ExactCodeBoost));
        }

        // The code prefix match needs the query to look like a code and to be at least three
        // characters long.
        if (query.LooksLikeCode && compact.Length >= 3)
        {
            should.Add(QueryDsl.ConstantScore(QueryDsl.Match(IndexFields.CodesPrefix, compact), CodePrefixBoost));
        }

        // When no clause was added, match_none makes the query return no hits rather than leave
        // the should list empty.
        if (should.Count == 0)
            should.Add(new JsonObject { ["match_none"] = new JsonObject() });

        // Filters apply in filter context, which does not score; the must holds the alternatives
        // and requires at least one of them.
        return QueryDsl.Bool(
            filter: filters,
            must: new JsonArray { QueryDsl.Bool(should: should, minimumShouldMatch: 1) });
    }

    #endregion

    #region Nested classes

    /// <summary>
    /// Per-language name and all-text field names, plus their autocomplete subfields, which the
    /// prefix branches use.
    /// </summary>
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
