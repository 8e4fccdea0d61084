/*
 * Builds Elasticsearch query DSL trees as JsonObject values for product search, all from static,
 * stateless methods driven by the constants below. Each public Build method takes a
 * NormalizedQuery, RelevanceOptions and a caller's filter array; BuildPrefix and BuildFuzzy append
 * to that array, so callers should pass a fresh one per query. Strict puts text, code/GTIN and
 * compact clauses into one alternative group and adds score-only boosts; Fuzzy and Relaxed add
 * per-word requirements; Prefix hands off to AutocompleteBuilder. WrapBusinessBoost can wrap any
 * built query in a function_score, and BuildSuggest builds a separate phrase suggester whose
 * candidates are checked against visibility filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Search.Elastic.Services.Index;

namespace MelveVo.Plugin.Search.Elastic.Services.Query;

/// <summary>
/// Assembles the product query trees:
/// Strict:  every clause of the text must match, with code/GTIN hits and exact name phrases as score boosts.
/// Prefix:  autocomplete matching for partially typed text.
/// Fuzzy:   per-word fuzzy matching, typo rescue only.
/// Relaxed: loose name matching with optional 3-gram infix matching.
/// </summary>
public static class RelevanceBuilder
{
    /// <summary>Name of the phrase suggester.</summary>
    public const string SuggestionName = "zendatra";

    // Score floors — exact code hits must outrank fuzzy noise.
    private const double ExactCodeBoost = 1000;
    private const double CodeMatchBoost = 50;
    private const double CodeNGramBoost = 20;
    private const double CompactTermBoost = 20;
    private const double InfixBoost = 5;
    private const double ExactPhraseBoost = 8;
    private const double ExactMatchBoost = 4;
    private const double TieBreaker = 0.3;
    /// <summary>
    /// Minimum token length for fuzzy matching in BuildFuzzy; AddCodeClauses also uses it as the
    /// minimum compact length for code 3-grams.
    /// </summary>
    private const int MinFuzzyWordLength = 4;
    /// <summary>
    /// Elasticsearch AUTO fuzziness: terms shorter than 4 characters must match exactly, 4 to 7
    /// allow one edit, 8 or more allow two.
    /// </summary>
    private const string AutoFuzziness = "AUTO:4,8";
    /// <summary>
    /// The first character of a fuzzy term must match exactly, which keeps the expansion set small.
    /// </summary>
    private const int FuzzyPrefixLength = 1;
    private const int MaxExpansions = 50;
    /// <summary>
    /// Elasticsearch minimum_should_match: with 1 or 2 terms all are required; above 2, up to 25%
    /// (rounded down) may be missing, so 4 terms need 3 and 5 terms need 4.
    /// </summary>
    private const string PhraseMinMatch = "2<-25%";
    private const double CompactNGramBoost = 5.0;
    private const int NGramLength = 3;
    /// <summary>
    /// Cap on distinct grams per NGramFilter call, counted across all values passed in, not per
    /// value.
    /// </summary>
    private const int MaxNGrams = 40;

    private const string SuggestionPlaceholder = "{{suggestion}}";
    private const string NowParameter = "now";
    public const string SuggestionNowPlaceholder = "{{now}}";

    private static string Lower(string value)
    {
        // Null becomes empty, and any dotted capital İ left after invariant lowering becomes plain
        // i.
        return (value ?? string.Empty).ToLowerInvariant().Replace('İ', 'i');
    }

    /// <summary>Splits the text into runs of letters and digits.</summary>
    private static IList<string> SplitAlphanumeric(string text)
    {
        var parts = new List<string>();
        if (string.IsNullOrEmpty(text))
            return parts;

        int start = -1;
        // The loop runs one step past the end so a run reaching the last character is still
        // flushed; "ab-12 c" yields "ab", "12", "c".
        for (int i = 0; i <= text.Length; i++)
        {
            if (i < text.Length && char.IsLetterOrDigit(text[i]))
            {
                if (start < 0)
                    start = i;
            }
            else if (start >= 0)
            {
                parts.Add(text.Substring(start, i - start));
                start = -1;
            }
        }
        return parts;
    }

    /// <summary>All distinct 3-grams of the folded values must be present; scored as a constant.</summary>
    private static JsonObject? NGramFilter(string field, IEnumerable<string> values, double boost)
    {
        var grams = new List<string>();
        // A null sequence is treated as empty; each value is lowered and folded before slicing.
        foreach (var value in values ?? Enumerable.Empty<string>())
        {
            string folded = CodeNormalizer.FoldLikeLucene(Lower(value));
            // Sliding window of width 3: "abcde" gives "abc", "bcd", "cde"; once MaxNGrams is
            // reached, later positions and values add nothing.
            for (int i = 0; i + NGramLength <= folded.Length && grams.Count < MaxNGrams; i++)
            {
                string gram = folded.Substring(i, NGramLength);
                // Duplicates are skipped by a linear scan, which stays cheap because the list
                // never exceeds MaxNGrams.
                if (!grams.Contains(gram))
                    grams.Add(gram);
            }
        }
        // Values shorter than 3 characters give no grams; callers test for null and leave the
        // clause out.
        if (grams.Count == 0)
            return null;

        var terms = new JsonArray();
        foreach (var gram in grams)
            terms.Add(QueryDsl.Term(field, gram));
        return QueryDsl.ConstantScore(QueryDsl.Bool(terms, null, null, null, 0), boost);
    }

    private static JsonObject FuzzyMatch(string field, string text, bool strict)
    {
        var body = new JsonObject
        {
            ["query"] = text,
            ["fuzziness"] = AutoFuzziness,
            ["prefix_length"] = FuzzyPrefixLength,
            ["max_expansions"] = MaxExpansions
        };
        // Strict mode requires every analyzed term, scores fuzzy expansions as constants, and
        // matches all documents if analysis removes every term instead of matching none.
        if (strict)
        {
            body["operator"] = "and";
            body["fuzzy_rewrite"] = "constant_score";
            body["zero_terms_query"] = "all";
        }
        // Non-strict leaves the default operator, so any one term may match; BuildFuzzy uses that
        // form as a loose filter on the whole text.
        return new JsonObject { ["match"] = new JsonObject { [field] = body } };
    }

    /// <summary>The word must match either the normal or the misspelled name field.</summary>
    private static JsonObject WordMatch(string nameField, string nameMisspelled, string word, bool fuzzy)
    {
        var should = new JsonArray();
        // The fuzzy flag applies only to the normal name field; the misspelled field is always
        // matched without fuzziness.
        should.Add(QueryDsl.Match(nameField, word, true, 0, null, null, fuzzy));
        should.Add(QueryDsl.Match(nameMisspelled, word, true, 0, null, null, false));
        // One should clause with a minimum of 1, so either field satisfies the word.
        return QueryDsl.Bool(null, null, should, null, 1);
    }

    private static string? UnitTokens(RelevanceOptions options)
    {
        // A value on the options wins over the settings value; Settings may be null here.
        return options.UnitTokens ?? options.Settings?.UnitTokens;
    }

    private static void Boost(JsonArray fields, string field, decimal boost, int languageId)
    {
        // A weight of zero or less leaves the field out entirely instead of adding it with zero
        // weight.
        if (boost <= 0)
            return;
        fields.Add(IndexFields.Lang(field, languageId) + "^" + QueryDsl.FormatBoost(boost));
    }

    /// <summary>Code, GTIN and compact-text clauses; exact code hits dominate everything.</summary>
    private static void AddCodeClauses(JsonArray clauses, NormalizedQuery query, int languageId, bool enableInfix)
    {
        // Worked case, compact "ab12": an exact codes term (1000); if it looks like a code, a
        // codes prefix match (50) and grams "ab1" and "b12" (20) when infix is on; and a compact
        // name term (20).
        string compact = query.Compact ?? string.Empty;
        // A single character is too ambiguous for an exact code hit, so at least 2 characters are
        // needed.
        if (compact.Length >= 2)
            clauses.Add(QueryDsl.ConstantScore(QueryDsl.Terms(IndexFields.Codes, new[] { compact }, 0), ExactCodeBoost));

        if (query.GtinForms is not null && query.GtinForms.Count > 0)
            clauses.Add(QueryDsl.ConstantScore(QueryDsl.Terms(IndexFields.Gtin, query.GtinForms, 0), ExactCodeBoost));

        if (query.LooksLikeCode)
        {
            if (compact.Length >= NGramLength)
                clauses.Add(QueryDsl.ConstantScore(QueryDsl.Match(IndexFields.CodesPrefix, compact, false, 0, null, null, false), CodeMatchBoost));

            // Code 3-grams need both the infix stage and at least 4 characters, so a code yields
            // at least two grams.
            if (enableInfix && compact.Length >= MinFuzzyWordLength)
            {
                var ngrams = NGramFilter(IndexFields.CodesTrigram, new[] { compact }, CodeNGramBoost);
                if (ngrams is not null)
                    clauses.Add(ngrams);
            }
        }

        // Unlike the code-specific clauses above, this one is added whether or not the text looks
        // like a code.
        if (compact.Length >= NGramLength)
            clauses.Add(QueryDsl.ConstantScore(QueryDsl.Term(IndexFields.Lang(IndexFields.NameCompact, languageId), compact), CompactTermBoost));
    }

    /// <summary>Score-only clauses: weighted fields, exact name phrase/match and compact n-grams.</summary>
    private static JsonArray BuildBoosts(NormalizedQuery query, RelevanceOptions options)
    {
        int lang = options.LanguageId;
        ElasticSearchSettings settings = options.Settings;
        var boosts = new JsonArray();
        var boostedFields = new JsonArray();
        Boost(boostedFields, IndexFields.Name, settings.NameBoost, lang);
        Boost(boostedFields, IndexFields.Brand, settings.BrandBoost, lang);
        Boost(boostedFields, IndexFields.Variants, settings.VariantBoost, lang);
        Boost(boostedFields, IndexFields.Categories, settings.CategoryBoost, lang);
        Boost(boostedFields, IndexFields.Tags, settings.TagBoost, lang);
        Boost(boostedFields, IndexFields.Specs, settings.SpecBoost, lang);
        if (settings.SearchMetaKeywords)
            Boost(boostedFields, IndexFields.Keywords, settings.KeywordBoost, lang);
        if (options.ScoreShortDescription)
            Boost(boostedFields, IndexFields.ShortDescription, settings.ShortDescriptionBoost, lang);
        if (options.SearchDescriptions)
            Boost(boostedFields, IndexFields.FullDescription, settings.FullDescriptionBoost, lang);
        // Elasticsearch best_fields takes the best field's score and adds 0.3 times the others, so
        // a hit in several fields helps without letting many weak fields dominate.
        if (boostedFields.Count > 0)
            boosts.Add(new JsonObject{["multi_match"]=new JsonObject{ ["query"] = query.Text,["type"]="best_fields", ["fields"]=boostedFields,["tie_breaker"]=TieBreaker}});

        var exactName = IndexFields.Sub(IndexFields.Lang(IndexFields.Name, lang), IndexFields.SubExact);
        // Both exact-name clauses are always added, even when no weighted field survives.
        boosts.Add(QueryDsl.MatchPhrase(exactName, query.Text, 1, ExactPhraseBoost, false));
        boosts.Add(QueryDsl.Match(exactName, query.Text, true, ExactMatchBoost, null, null, false));
        if (query.CompactNGrams is not null && query.CompactNGrams.Count > 0)
            boosts.Add(QueryDsl.Terms(IndexFields.Lang(IndexFields.NameCompact, lang), query.CompactNGrams, CompactNGramBoost));
        return boosts;
    }

    /// <summary>Strict matching in the fields of <c>options.LanguageId</c>; code and GTIN hits and exact name phrases add score.</summary>
    public static JsonObject BuildStrict(NormalizedQuery query, RelevanceOptions options, JsonArray filters)
    {
        int lang = options.LanguageId;
        string nameField = IndexFields.Lang(IndexFields.Name, lang);
        var matchClauses = new JsonArray();
        // Each clause added to this array is an alternative; only one of them has to match.
        matchClauses.Add(QueryDsl.Match(nameField, query.Text, true, 0, null, null, false));
        if (options.SearchDescriptions)
            matchClauses.Add(QueryDsl.Match(IndexFields.Lang(IndexFields.AllWithDescriptions, lang), query.Text, true, 0, null, null, false));
        matchClauses.Add(QueryDsl.Match(nameField, query.Text, true, 0, IndexFields.TextAnalyzer(lang), null, false));
        matchClauses.Add(QueryDsl.Match(IndexFields.Lang(IndexFields.All, lang), query.Text, true, 0, null, null, false));
        // Code clauses join the same alternatives, so a code or GTIN hit alone satisfies the match
        // even when no text clause matches.
        AddCodeClauses(matchClauses, query, lang, options.Settings.EnableInfixStage);

        var must = new JsonArray();
        // The alternatives are wrapped with a minimum of 1, and every quoted phrase is then a
        // separate required name phrase.
        must.Add(QueryDsl.Bool(null, null, matchClauses, null, 1));
        if (query.Phrases is not null)
            foreach (var phrase in query.Phrases)
                must.Add(QueryDsl.MatchPhrase(nameField, phrase, 0, 0, true));

        // Boosts go in the should slot with a minimum of 0, so they only raise the score and never
        // decide a match.
        return QueryDsl.Bool(filters, must, BuildBoosts(query, options), null, 0);
    }

    /// <summary>Prefix / autocomplete strategy; quoted phrases become name phrase filters.</summary>
    public static JsonObject BuildPrefix(NormalizedQuery query, RelevanceOptions options , JsonArray filters) {
        // Phrase filters are appended to the caller's array, which is then passed on to the
        // autocomplete builder.
        if (query.Phrases is not null)
        {
            var nameField = IndexFields.Lang(IndexFields.Name, options.LanguageId);
            foreach (var phrase in query.Phrases)
                filters.Add(QueryDsl.MatchPhrase(nameField, phrase, 0, 0, true));
        }
        return AutocompleteBuilder.BuildQuery(query, options.LanguageId, filters, UnitTokens(options));
    }

    /// <summary>Per-word fuzzy matching for typo rescue; null when the query has no usable words.</summary>
    public static JsonObject? BuildFuzzy(NormalizedQuery query , RelevanceOptions options, JsonArray filters){

        var nameField = IndexFields.Lang(IndexFields.Name, options.LanguageId);
        var nameMisspelled = IndexFields.Lang(IndexFields.AllParts, options.LanguageId);

        var words = QueryNormalizer.GetWords(query, UnitTokens(options));
        var perWord = new JsonArray();
        foreach (var word in words)
        {
            // Words containing a digit are kept whole and matched on either name field, with
            // fuzziness only on the normal one.
            if (word.Any(char.IsDigit))
            {
                perWord.Add(WordMatch(nameField, nameMisspelled, word, true));
            }
            else{
                // Letter-only tokens of 4 or more get strict AUTO fuzziness, so "drll" can match
                // "drill" with one edit; shorter or mixed tokens of 2 or more get a plain match
                // with the fuzzy flag; single characters are dropped.
                foreach (var token in CodeNormalizer.Tokenize(word)){
                    if (token.Length >= MinFuzzyWordLength && token.All(char.IsLetter))
                        perWord.Add(FuzzyMatch(nameField, token, true));
                    else if (token.Length >= 2)
                        perWord.Add(QueryDsl.Match(nameField, token, true, 0, null, null, true));
                }
            }
        }
        if (perWord.Count == 0)
            return null;

        // The whole text must loosely match as a filter, while every per-word clause in the must
        // slot is also required.
        filters.Add(FuzzyMatch(nameField, query.Text, false));
        return QueryDsl.Bool(filters, perWord, null, null, 0);
    }

    /// <summary>Loose name matching; with the infix stage enabled, 3-grams of the text add matches and score.</summary>
    public static JsonObject BuildRelaxed(NormalizedQuery query, RelevanceOptions options, JsonArray filters)
    {
        int lang = options.LanguageId;
        bool enableInfix = options.Settings.EnableInfixStage;
        string nameField = IndexFields.Lang(IndexFields.Name, lang);
        string nameMisspelled = IndexFields.Lang(IndexFields.AllParts, lang);
        string substringField = IndexFields.Sub(IndexFields.Lang(IndexFields.Name, lang), IndexFields.SubTrigram);

        // The text is split into letter-digit runs only when the infix stage can use them.
        IList<string> parts = enableInfix ? SplitAlphanumeric(query.Text) : new List<string>();

        // Loose match on the name using PhraseMinMatch, so long queries tolerate a few missing
        // terms.
        JsonObject primary = QueryDsl.Match(nameField, query.Text, false, 0, null, PhraseMinMatch, false);
        // For single-token queries the 3-gram filter is an alternative to the loose match, letting
        // an infix such as a word inside a compound still match.
        JsonObject? infix = enableInfix && query.Tokens.Count == 1 ? NGramFilter(substringField, parts, InfixBoost) : null;
        if (infix is not null)
        {
            var either = new JsonArray();
            either.Add(primary);
            either.Add(infix);
            primary = QueryDsl.Bool(null, null, either, null, 1);
        }

        var must = new JsonArray();
        must.Add(primary);
        var words = QueryNormalizer.GetWords(query, UnitTokens(options));
        // With more than one word, each digit-bearing word must also match exactly in one of the
        // name fields, so "screw 5mm" cannot match without "5mm".
        if (words.Count > 1)
        {
            foreach (var word in words.Where(word => word.Any(char.IsDigit)))
                must.Add(WordMatch(nameField, nameMisspelled, word, false));
        }

        var should = new JsonArray();
        // The same grams are built again as a score boost for every query when infix is on; a
        // single-token query therefore carries them both as an alternative and as a boost.
        JsonObject? infixBoost = enableInfix ? NGramFilter(substringField, parts, InfixBoost) : null;
        if (infixBoost is not null)
            should.Add(infixBoost);

        return QueryDsl.Bool(filters, must, should, null, 0);
    }

    /// <summary>
    /// Nests <paramref name="query"/> inside a function_score that boosts by popularity
    /// and stock status. No-op when both weights are 0 (keeps the common case cheap).
    /// </summary>
    public static JsonObject WrapBusinessBoost(JsonObject query, ElasticSearchSettings settings)
    {
        if (settings is null) return query;

        decimal popularityWeight = settings.PopularityWeight;
        decimal inStockBoost = settings.InStockBoost;
        // && binds tighter than ||, so this returns early when both weights are non-positive or
        // when the cap allows no lift above the base weight of 1.
        if (popularityWeight <= 0 && inStockBoost <= 0 || settings.MaxBusinessBoost <= 1) return query;

        // The unfiltered weight of 1 starts the sum at 1, so products with no popularity and no
        // stock keep their original score after multiplication.
        var functions = new JsonArray{ new JsonObject { ["weight"] = 1 } };
        if (popularityWeight > 0)
        {
            // Elasticsearch log1p is log10(1 + factor × popularity); missing popularity counts as
            // 0, giving 0. With weight 2 and popularity 9 this adds about 1.28.
            functions.Add(new JsonObject
            {
                ["field_value_factor"] = new JsonObject
                {
                    ["field"] = IndexFields.Popularity, ["modifier"] = "log1p",
                    ["factor"] = (double)popularityWeight, ["missing"] = 0
                }
            });
        }
        // Only in-stock products get this weight added; with 0.5 the 1.28 example above sums to
        // 2.78 before the cap.
        if (inStockBoost > 0)
        {
            functions.Add(new JsonObject
            {
                ["filter"] = QueryDsl.Term(IndexFields.InStock, true), ["weight"] = (double)inStockBoost
            });
        }

        // score_mode sum adds the functions, max_boost caps that sum (2.78 becomes 2 with a cap of
        // 2), and multiply applies it to the query score.
        return new JsonObject
        {
            ["function_score"] = new JsonObject
            {
                ["query"] = query, ["functions"] = functions,
                ["boost_mode"] = "multiply", ["score_mode"] = "sum",
                ["max_boost"] = (double)settings.MaxBusinessBoost
            }
        };
    }

    /// <summary>
    /// Phrase suggester ("did you mean"); candidates are collated against the visibility filters
    /// so only corrections that would return visible products are offered.
    /// </summary>
    public static JsonObject BuildSuggest(NormalizedQuery query, int languageId, JsonArray visibilityFilters, DateTime nowUtc)
    {
        string suggestField = IndexFields.Lang(IndexFields.Name, languageId);
        var collateMust = new JsonArray();
        // The phrase suggester replaces the {{suggestion}} template with each candidate, so every
        // candidate is run as a name match.
        collateMust.Add(QueryDsl.Match(IndexFields.Lang(IndexFields.Name, languageId), SuggestionPlaceholder, true, 0, null, null, false));
        JsonObject collateQuery = QueryDsl.Bool(visibilityFilters, collateMust, null, null, 0);

        var generators = new JsonArray();
        // Candidates come from the name's 3-gram subfield; suggest_mode always generates
        // corrections even for terms that already exist in the index.
        generators.Add(new JsonObject
        {
            ["field"] = IndexFields.Sub(suggestField, IndexFields.SubTrigram),
            ["suggest_mode"] = "always"
        });

        // Phrases are scored on the shingle subfield; one suggestion is returned, and at most 2
        // terms may be corrected.
        var phrase = new JsonObject
        {
            ["field"] = IndexFields.Sub(suggestField, IndexFields.SubShingle),
            ["size"] = 1,
            ["max_errors"] = 2
        };
        phrase["direct_generator"] = generators;
        // Collate template parameters are substituted by name, so a {{now}} in the visibility
        // filters receives the formatted time; prune false drops candidates that fail the collate
        // query instead of returning them flagged.
        phrase["collate"] = new JsonObject
        {
            ["query"] = new JsonObject { ["source"] = collateQuery },
            ["params"] = new JsonObject { [NowParameter] = FilterBuilder.FormatUtc(nowUtc) },
            ["prune"] = false
        };

        // The suggester is keyed by SuggestionName, the name under which its results appear in the
        // response.
        return new JsonObject
        {
            [SuggestionName] = new JsonObject
            {
                ["text"] = query.Text,
                ["phrase"] = phrase
            }
        };
    }
}
