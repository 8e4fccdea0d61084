/*
 * Produces the JSON body that creates an Elasticsearch product index, and reads back the metadata
 * stored in that index's mapping. BuildCreateIndexBody removes duplicate languages from the
 * context. It then builds the strict mappings, which hold fixed product fields plus one set of
 * text fields per language. Next comes the analysis section, with shared filters and analyzers
 * plus four analyzers per language. Both are wrapped with index settings whose total-field limit
 * depends on how many fields the mappings hold. Mapped fields refer to analyzers and normalizers
 * by name, so the names used by the mapping builders and the analysis builders must stay in step.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Search.Elastic.Domain;
using Nop.Core.Domain.Localization;

namespace MelveVo.Plugin.Search.Elastic.Services.Index;

#region IndexSchemaBuilder

/// <summary>
/// Builds Elasticsearch create-index requests as compact JSON text using JsonNode, JsonObject, and JsonArray.
/// </summary>
public class IndexSchemaBuilder : IIndexSchemaBuilder
{
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Field groups that BuildMappingsObject maps with one scalar type each. A name placed in two
    /// groups ends up with the type of the group written last, because the later assignment
    /// replaces the earlier one.
    /// </summary>
    private static readonly string[] _booleanFields =
    [
        IndexFields.Published, IndexFields.VisibleIndividually, IndexFields.MarkAsNew, IndexFields.OnSale,
        IndexFields.InStock
    ];

    /// <summary>
    /// Several of these hold lists of ids; Elasticsearch maps them as plain integer fields because
    /// any field can take an array of values.
    /// </summary>
    private static readonly string[] _intFields =
    [
        IndexFields.ProductId, IndexFields.DisplayOrder, IndexFields.VendorId, IndexFields.ProductType,
        IndexFields.ParentGroupedProductId, IndexFields.StoreIds, IndexFields.Acl, IndexFields.CategoryIds,
        IndexFields.CategoryIdsNotFeatured, IndexFields.CategoryPath, IndexFields.ManufacturerIds,
        IndexFields.ManufacturerIdsNotFeatured, IndexFields.TagIds, IndexFields.SpecOptionIds,
        IndexFields.SpecOptionIdsAll, IndexFields.SpecAttributeIds, IndexFields.ChildIds, IndexFields.RatingCount
    ];
    private static readonly string[] _dateFields =
    [
        IndexFields.AvailableFrom, IndexFields.AvailableTo, IndexFields.NewFrom, IndexFields.NewTo,
        IndexFields.CreatedOn, IndexFields.NewestOn
    ];
    private static readonly string[] _keywordFields = [];
    private static readonly string[] _doubleFields =
    [
        IndexFields.Price, IndexFields.PriceSort, IndexFields.OldPrice, IndexFields.Popularity,
        IndexFields.RatingAvg, IndexFields.RatingBayes
    ];
    /// <summary>
    /// Localized text fields copied into the all, all-with-descriptions and all-parts fields of
    /// their language.
    /// </summary>
    private static readonly string[] _localizedTextFields =
        [IndexFields.Brand, IndexFields.Categories, IndexFields.Tags, IndexFields.Specs, IndexFields.Keywords];
    /// <summary>
    /// Description fields are copied only into the all-with-descriptions field, so queries on the
    /// plain all field or the parts field do not match description text.
    /// </summary>
    private static readonly string[] _localizedShortFields = [IndexFields.ShortDescription, IndexFields.FullDescription];
    /// <summary>
    /// Names of the custom char filters and token filters defined in BuildAnalysisSettings.
    /// Analyzers refer to them by these strings, so a rename must hold for both the definition and
    /// every use.
    /// </summary>
    private const string UnitsCharFilter = "zendatra_units";

    private const string SeparatorsCharFilter = "zendatra_separators";
    private const string FoldPreserveOriginalFilter = "zendatra_fold_po";
    private const string ShingleFilter = "zendatra_shingle";
    private const string EdgeOneTwentyFilter = "zendatra_edge_1_20";
    private const string TruncateTwentyFilter = "zendatra_truncate_20";
    private const string EdgeThreeThirtyFilter = "zendatra_edge_3_30";
    private const string NgramThreeFilter = "zendatra_ngram_3";
    private const string WdgIndexFilter = "zendatra_wdg_index";
    private const string WdgSearchFilter = "zendatra_wdg_search";
    /// <summary>
    /// Built-in Elasticsearch tokenizers and token filters, referenced by name rather than defined
    /// here.
    /// </summary>
    private const string Standard = "standard";
    private const string Whitespace = "whitespace";
    private const string Keyword = "keyword";
    private const string Lowercase = "lowercase";
    private const string AsciiFold = "asciifolding";
    private const string FlattenGraph = "flatten_graph";
    private const string Apostrophe = "apostrophe";
    private const string CjkWidth = "cjk_width";
    private const string CjkBigram = "cjk_bigram";
    /// <summary>
    /// Property names of the _meta document. BuildMetaObject writes them and ParseMeta reads them,
    /// so both sides must change together.
    /// </summary>
    private const string MappingVersionField = "mapping_version";
    private const string PluginVersionField = "plugin_version";
    private const string SiteUrlField = "site_url";
    private const string LanguageIdsField = "language_ids";
    private const string DefaultLanguageIdField = "default_language_id";
    private const string MaxResultWindowField = "max_result_window";
    private const string CreatedOnUtcField = "created_utc";
    private const string UnitTokensField = "unit_tokens";
    /// <summary>
    /// Second precision with a literal Z; FormatUtc converts to UTC first so that the suffix is
    /// accurate.
    /// </summary>
    private const string UtcDateFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";
    /// <summary>
    /// Serves as the lower bound of max_result_window, the fallback when metadata lacks a positive
    /// window, and the ignore_above value of keyword fields.
    /// </summary>
    private const int DefaultMaxResultWindow = 10000;
    /// <summary>
    /// Above this many counted fields, BuildSettingsObject raises mapping.total_fields.limit to the
    /// count plus 500.
    /// </summary>
    private const int FieldLimitThreshold = 900;
    /// <summary>
    /// Limits for BuildUnitsPattern: at most 200 unit tokens, each 1 to 20 characters long after
    /// trimming.
    /// </summary>
    private const int MaxUnitTokens = 200;
    private const int MaxUnitCharacters = 20;
    /// <summary>
    /// Equals max_gram of the 1-20 edge n-gram filter, so truncated query terms line up with the
    /// longest prefix stored in the index.
    /// </summary>
    private const int TruncateLength = 20;
    /// <summary>
    /// Matches a dot or comma unless it sits between two digits. The separators char filter
    /// replaces each match with a space, so "v.2." becomes "v 2 " while "3,5" stays whole.
    /// </summary>
    private const string AdjacentNumberSeparatorPattern = @"(?<![0-9])[.,]|[.,](?![0-9])";

    private static JsonArray ToJsonArray(IEnumerable<string> values)
    {
        var array = new JsonArray();

        foreach (var value in values)
            array.Add(value);

        return array;
    }

    private static JsonObject TypeObject(string type)
    {
        return new JsonObject
        {
            ["type"] = type
        };
    }

    /// <summary>
    /// Omits search_analyzer when it is empty or equal to the index analyzer, since Elasticsearch
    /// then uses the index analyzer for queries anyway.
    /// </summary>
    private static JsonObject TextObject(string analyzer, string searchAnalyzer = null)
    {
        var result = new JsonObject
        {
            ["type"] = "text",
            ["analyzer"] = analyzer
        };

        if (!string.IsNullOrEmpty(searchAnalyzer) && !string.Equals(searchAnalyzer, analyzer, StringComparison.Ordinal))
            result["search_analyzer"] = searchAnalyzer;

        return result;
    }

    /// <summary>
    /// Keyword field with an optional normalizer; the name must be defined under
    /// analysis.normalizer or index creation fails.
    /// </summary>
    private static JsonObject KeywordObject(string normalizer = null)
    {
        var result = new JsonObject
        {
            ["type"] = "keyword"
        };

        if (!string.IsNullOrEmpty(normalizer))
            result["normalizer"] = normalizer;

        return result;
    }

    /// <summary>
    /// Replaces any existing copy_to and returns the same instance, so the call can wrap a freshly
    /// built field object.
    /// </summary>
    private static JsonObject WithCopyTo(JsonObject target, params string[] copyTo)
    {
        target["copy_to"] = ToJsonArray(copyTo);
        return target;
    }

    /// <summary>
    /// Each entry of a nested field is indexed as its own hidden document. Its sub-properties, each
    /// given one scalar type, can therefore be matched together within one entry.
    /// </summary>
    private static JsonObject NestedObject(params (string Name, string Type)[] fields)
    {
        var properties = new JsonObject();

        foreach (var (name, type) in fields)
            properties[name] = TypeObject(type);

        return new JsonObject
        {
            ["type"] = "nested",
            ["properties"] = properties
        };
    }

    /// <summary>
    /// Adds the units char filter only when a units pattern exists, because an analyzer that
    /// references an undefined char filter makes index creation fail.
    /// </summary>
    private static JsonObject CustomAnalyzer(string tokenizer, bool hasUnits, IEnumerable<string> filters)
    {
        return CustomAnalyzer(tokenizer, hasUnits ? new[] { UnitsCharFilter } : Array.Empty<string>(), filters);
    }

    private static JsonObject CustomAnalyzer(string tokenizer, IEnumerable<string> charFilters,
        IEnumerable<string> filters)
    {
        var result = new JsonObject
        {
            ["type"] = "custom",
            ["tokenizer"] = tokenizer
        };

        // Null or empty names are dropped here and in the filter list, so callers can pass
        // optional filters as null. char_filter is omitted when none remain, while filter is
        // always written, even if empty.
        var validCharFilters = charFilters.Where(charFilter => !string.IsNullOrEmpty(charFilter)).ToList();
        if (validCharFilters.Any())
            result["char_filter"] = ToJsonArray(validCharFilters);

        result["filter"] = ToJsonArray(filters.Where(filter => !string.IsNullOrEmpty(filter)));

        return result;
    }

    /// <summary>
    /// Lowercase plus ASCII folding, so keyword values sort and match regardless of case and
    /// accents.
    /// </summary>
    private static JsonObject LowercaseNormalizerDefinition()
    {
        var result = new JsonObject();
        result["type"] = "custom";
        result["filter"] = ToJsonArray([Lowercase, AsciiFold]);

        return result;
    }

    /// <summary>
    /// The argument becomes preserve_original. BuildAnalysisSettings passes true for the index
    /// filter, so "ab-12" keeps its original token beside "ab" and "12", and false for the search
    /// filter, which emits only the parts. Tokens that are exactly a dot or comma are protected
    /// from splitting.
    /// </summary>
    private static JsonObject WordDelimiterGraphFilterDefinition(bool search)
    {
        var result = new JsonObject();
        result["type"] = "word_delimiter_graph";
        result["generate_number_parts"] = true;
        result["preserve_original"] = search;
        result["split_on_case_change"] = false;
        result["adjust_offsets"] = true;
        result["ignore_keywords"] = true;
        result["protected_words"] = ToJsonArray([".", ","]);

        return result;
    }

    /// <summary>
    /// Puts a backslash before every character that is not a letter or digit so it matches
    /// literally in the regex. For example, "km/h" becomes "km\/h" and "m.s" becomes "m\.s".
    /// </summary>
    private static string EscapeForCharacterClass(string value)
    {
        var builder = new StringBuilder(value.Length * 2);

        foreach (var character in value)
        {
            if (!char.IsLetterOrDigit(character))
                builder.Append('\\');

            builder.Append(character);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Collapses each run of whitespace or control characters into one space and drops such runs at
    /// both ends, so "  a\t\n b  " becomes "a b". A pending space is written only when a visible
    /// character follows, which is why trailing runs vanish.
    /// </summary>
    private static string NormalizeWhitespace(string value)
    {
        var builder = new StringBuilder(value.Length);
        var pendingSpace = false;

        foreach (var character in value)
        {
            if (char.IsWhiteSpace(character) || char.IsControl(character))
            {
                pendingSpace = true;
                continue;
            }

            if (pendingSpace && builder.Length > 0)
                builder.Append(' ');

            pendingSpace = false;
            builder.Append(character);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Keeps enabled rules whose LanguageId is 0, which applies to every language, or matches the
    /// given language. Rules are ordered by DisplayOrder then Id and passed through
    /// CleanSynonymRule. Rejected rules and exact duplicates after cleaning are skipped, with the
    /// first copy winning; null input gives an empty list.
    /// </summary>
    private static IList<string> GetSynonymRules(IEnumerable<ElasticSynonym> synonyms, int languageId)
    {
        var result = new List<string>();
        if (synonyms == null)
            return result;

        var applicable = synonyms
            .Where(synonym => synonym != null && synonym.Enabled &&
                (synonym.LanguageId == 0 || synonym.LanguageId == languageId))
            .OrderBy(synonym => synonym.DisplayOrder)
            .ThenBy(synonym => synonym.Id);

        foreach (var synonym in applicable)
        {
            var rule = CleanSynonymRule(synonym.Rule);
            if (!string.IsNullOrEmpty(rule) && !result.Contains(rule, StringComparer.Ordinal))
                result.Add(rule);
        }

        return result;
    }

    /// <summary>
    /// Defines the char filters and token filters one language's profile needs, plus four
    /// analyzers: text (index), search, parts and parts-search. Every generated name ends with "_"
    /// and the language id, so languages never overwrite each other's entries in the shared
    /// objects.
    /// </summary>
    private static void AddLanguageAnalysis(JsonObject charFilters, JsonObject filters, JsonObject analyzers,
        int languageId, LanguageProfile profile, bool hasUnits, IList<string> synonyms)
    {
        var suffix = "_" + languageId.ToString(CultureInfo.InvariantCulture);

        // Stays null when the profile has no mappings; CustomAnalyzer drops the null, so the
        // analyzers simply omit it.
        string mappingCharFilter = null;
        if (profile.CharMappings.Any())
        {
            mappingCharFilter = "zendatra_mapping" + suffix;
            charFilters[mappingCharFilter] = new JsonObject
            {
                ["type"] = "mapping",
                ["mappings"] = ToJsonArray(profile.CharMappings)
            };
        }

        // The mapping filter runs before the units filter, so unit tokens are matched on the
        // already mapped text.
        var textCharFilters = new List<string> { mappingCharFilter };
        if (hasUnits)
            textCharFilters.Add(UnitsCharFilter);

        // Elision and apostrophe filters run before lowercasing in both the index and search
        // chains. articles_case true makes article matching case-insensitive.
        var preFilters = new List<string>();
        if (profile.ElisionArticles.Any())
        {
            var elisionFilter = "zendatra_elision" + suffix;
            filters[elisionFilter] = new JsonObject
            {
                ["type"] = "elision",
                ["articles"] = ToJsonArray(profile.ElisionArticles),
                ["articles_case"] = true
            };
            preFilters.Add(elisionFilter);
        }

        if (profile.StripApostrophe)
            preFilters.Add(Apostrophe);

        // Uses the built-in lowercase filter by default; a language-specific variant is defined
        // only when the profile names a lowercase language.
        var lowercaseFilter = Lowercase;
        if (!string.IsNullOrEmpty(profile.LowercaseLanguage))
        {
            lowercaseFilter = "zendatra_lowercase" + suffix;
            filters[lowercaseFilter] = new JsonObject
            {
                ["type"] = Lowercase,
                ["language"] = profile.LowercaseLanguage
            };
        }

        // cjk_width normalizes full- and half-width forms, and cjk_bigram turns CJK runs into
        // overlapping two-character tokens; both are added only for CJK profiles.
        var cjkFilters = profile.IsCjk ? new List<string> { CjkWidth, CjkBigram } : new List<string>();

        // Shared by all four analyzers in this order: the profile's normalization filters, one
        // stemmer per stemmer language, then the pattern replacements.
        var languageFilters = new List<string>(profile.NormalizationFilters);
        foreach (var stemmerLanguage in profile.StemmerLanguages)
        {
            var stemmerFilter = "zendatra_stemmer_" + stemmerLanguage + suffix;
            filters[stemmerFilter] = new JsonObject
            {
                ["type"] = "stemmer",
                ["language"] = stemmerLanguage
            };
            languageFilters.Add(stemmerFilter);
        }

        for (var i = 0; i < profile.PatternStemmers.Count; i++)
        {
            // Numbered from 1 in profile order; for example, the first pattern for language 3
            // becomes zendatra_pattern_1_3.
            var patternFilter = "zendatra_pattern_" + (i + 1).ToString(CultureInfo.InvariantCulture) + suffix;
            filters[patternFilter] = new JsonObject
            {
                ["type"] = "pattern_replace",
                ["pattern"] = profile.PatternStemmers[i].Pattern,
                ["replacement"] = profile.PatternStemmers[i].Replacement
            };
            languageFilters.Add(patternFilter);
        }

        // Synonyms and stop filters are placed only in the search chain, so indexed text keeps
        // every token.
        string synonymFilter = null;
        if (synonyms.Any())
        {
            synonymFilter = "zendatra_synonyms" + suffix;
            filters[synonymFilter] = new JsonObject
            {
                ["type"] = "synonym_graph",
                ["lenient"] = true,
                ["synonyms"] = ToJsonArray(synonyms)
            };
        }

        string stopFilter = null;
        string extraStopFilter = null;
        // Profile stopwords are passed as one string value. Any extra forms returned for the
        // profile code get a second stop filter, defined only when there is at least one.
        if (!string.IsNullOrEmpty(profile.Stopwords))
        {
            stopFilter = "zendatra_stop" + suffix;
            filters[stopFilter] = new JsonObject
            {
                ["type"] = "stop",
                ["stopwords"] = profile.Stopwords
            };

            var extraForms = StopwordForms.GetExtraForms(profile.Code, profile.Stopwords);
            if (extraForms.Count > 0)
            {
                extraStopFilter = "zendatra_stop_extra" + suffix;
                filters[extraStopFilter] = new JsonObject
                {
                    ["type"] = "stop",
                    ["stopwords"] = ToJsonArray(extraForms)
                };
            }
        }
        else if (profile.CustomStopwords.Any())
        {
            // Each custom stopword is listed both as written and after the profile's pattern
            // stemmers. In the search chain the pattern filters run before the stop filter, so a
            // stemmed token would otherwise slip past it. Empty and duplicate forms are skipped.
            var stopwords = new List<string>();
            foreach (var stopword in profile.CustomStopwords)
                foreach (var form in new[] { stopword, profile.ApplyPatternStemmers(stopword) })
                    if (!string.IsNullOrEmpty(form) && !stopwords.Contains(form, StringComparer.Ordinal))
                        stopwords.Add(form);

            stopFilter = "zendatra_stop" + suffix;
            filters[stopFilter] = new JsonObject
            {
                ["type"] = "stop",
                ["stopwords"] = ToJsonArray(stopwords)
            };
        }

        // The index chain uses the folding filter that keeps the original token, so the index
        // holds both "café" and "cafe". The search chain below folds only, so either spelling in a
        // query reaches "cafe".
        var textFilters = new List<string>(preFilters) { lowercaseFilter, FoldPreserveOriginalFilter };
        textFilters.AddRange(cjkFilters);
        textFilters.AddRange(languageFilters);
        analyzers[IndexFields.TextAnalyzer(languageId)] = CustomAnalyzer(Standard, textCharFilters, textFilters);

        // Search chain: plain ASCII folding, then synonyms, stop and extra stop filters at the
        // end. Any that were not defined are null here and get dropped by CustomAnalyzer.
        var searchFilters = new List<string>(preFilters) { lowercaseFilter, AsciiFold };
        searchFilters.AddRange(cjkFilters);
        searchFilters.AddRange(languageFilters);
        searchFilters.Add(synonymFilter);
        searchFilters.Add(stopFilter);
        searchFilters.Add(extraStopFilter);
        analyzers[IndexFields.SearchAnalyzer(languageId)] = CustomAnalyzer(Standard, textCharFilters, searchFilters);

        // Parts analyzers split on whitespace after the separators char filter has turned dots and
        // commas outside numbers into spaces.
        var partsCharFilters = new List<string> { mappingCharFilter, SeparatorsCharFilter };
        if (hasUnits)
            partsCharFilters.Add(UnitsCharFilter);

        // flatten_graph follows the word delimiter graph at index time because the index cannot
        // store token graphs. The search chain keeps the graph for query parsing and needs no
        // flattening.
        var partsFilters = new List<string> { WdgIndexFilter, lowercaseFilter, AsciiFold };
        partsFilters.AddRange(languageFilters);
        partsFilters.Add(FlattenGraph);
        analyzers[IndexFields.PartsAnalyzer(languageId)] = CustomAnalyzer(Whitespace, partsCharFilters, partsFilters);

        var partsSearchFilters = new List<string> { WdgSearchFilter, lowercaseFilter, AsciiFold };
        partsSearchFilters.AddRange(languageFilters);
        analyzers[IndexFields.PartsSearchAnalyzer(languageId)] =
            CustomAnalyzer(Whitespace, partsCharFilters, partsSearchFilters);
    }

    /// <summary>
    /// Gets the plugin version written to the index metadata.
    /// </summary>
    public static string CurrentPluginVersion => 1.01m.ToString("", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds an anchored regex that matches any configured unit token, longest tokens first.
    /// </summary>
    public static string BuildUnitsPattern(string unitTokens)
    {
        // Returns null for blank input or when no token survives; BuildAnalysisSettings reads null
        // as "no units filter".
        if (string.IsNullOrWhiteSpace(unitTokens))
            return null;

        // Example: "KG, g;kg" yields kg and g after lowercasing and removing duplicates, ordered
        // longest first, which gives ^(?:kg|g)$. Tokens longer than 20 characters are dropped, and
        // only the first 200 after sorting are kept.
        var units = unitTokens
            .Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(unit => unit.Trim().ToLowerInvariant())
            .Where(unit => unit.Length > 0 && unit.Length <= MaxUnitCharacters)
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(unit => unit.Length)
            .ThenBy(unit => unit, StringComparer.Ordinal)
            .Take(MaxUnitTokens)
            .Select(EscapeForCharacterClass)
            .ToList();

        // Because of the anchors, the pattern_replace char filter built from this matches only
        // when the whole text it receives is one unit token.
        return units.Any() ? "^(?:" + string.Join("|", units) + ")$" : null;
    }

    /// <summary>
    /// Normalizes a synonym rule and rejects empty, commented or malformed rules.
    /// </summary>
    public static string CleanSynonymRule(string rule)
    {
        if (string.IsNullOrWhiteSpace(rule))
            return null;

        // Carriage returns are removed before whitespace runs collapse; a rule whose first
        // character is # is treated as a comment and returns null.
        var cleaned = NormalizeWhitespace(rule.Replace("\r", string.Empty)).Trim();
        if (cleaned.Length == 0 || cleaned[0] == '#')
            return null;

        // More than one => is rejected, and each side needs at least one non-blank comma-separated
        // term. "tv, television => telly" passes, and "a,,b" passes with its empty term left in
        // place. "a => b => c" and " , => x" return null.
        var sides = cleaned.Split(["=>"], StringSplitOptions.None);
        if (sides.Length > 2)
            return null;

        foreach (var terms in sides.Select(side => side.Split(',')))
            if (!terms.Any(term => term.Trim().Length > 0))
                return null;

        return cleaned;
    }

    /// <summary>
    /// Serializes the index metadata document.
    /// </summary>
    public static JsonObject BuildMetaObject(IndexMeta meta)
    {
        // A null meta is written with IndexMeta's defaults; null language ids become an empty
        // array and null strings become empty strings.
        meta ??= new IndexMeta();

        var languageIds = new JsonArray();

        foreach (var languageId in meta.LanguageIds ?? [])
            languageIds.Add(languageId);

        var result = new JsonObject
        {
            [MappingVersionField] = meta.MappingVersion,
            [PluginVersionField] = meta.PluginVersion ?? string.Empty,
            [SiteUrlField] = meta.SiteUrl ?? string.Empty,
            [LanguageIdsField] = languageIds,
            [DefaultLanguageIdField] = meta.DefaultLanguageId,
            [MaxResultWindowField] = meta.MaxResultWindow,
            [CreatedOnUtcField] = FormatUtc(meta.CreatedOnUtc)
        };

        // unit_tokens is written whenever it is not null, so an empty string is still recorded
        // while null leaves the property absent.
        if (meta.UnitTokens != null)
            result[UnitTokensField] = meta.UnitTokens;

        return result;
    }

    /// <summary>
    /// Reads the index metadata document; returns null when the element is not an object.
    /// </summary>
    public static IndexMeta ParseMeta(JsonElement element)
    {
        // Reading is lenient: missing or wrongly typed properties give 0 or empty strings instead
        // of throwing.
        if (element.ValueKind != JsonValueKind.Object)
            return null;

        var result = new IndexMeta
        {
            MappingVersion = ReadInteger(element, MappingVersionField),
            PluginVersion = ReadString(element, PluginVersionField),
            SiteUrl = ReadString(element, SiteUrlField),
            DefaultLanguageId = ReadInteger(element, DefaultLanguageIdField)
        };

        // Language ids may be numbers or numeric strings; unreadable entries and repeats are
        // skipped, keeping first-seen order.
        if (element.TryGetProperty(LanguageIdsField, out var languageIds) &&
            languageIds.ValueKind == JsonValueKind.Array)
            foreach (var languageIdElement in languageIds.EnumerateArray())
                if (TryReadInteger(languageIdElement, out int languageId) &&
                    !result.LanguageIds.Contains(languageId))
                    result.LanguageIds.Add(languageId);

        // A missing, zero or negative window falls back to 10000.
        var metaMaxWindow = ReadInteger(element, MaxResultWindowField);
        result.MaxResultWindow = metaMaxWindow > 0 ? metaMaxWindow : DefaultMaxResultWindow;

        if (element.TryGetProperty(UnitTokensField, out var unitTokens) &&
            unitTokens.ValueKind == JsonValueKind.String)
            result.UnitTokens = unitTokens.GetString();

        // The timestamp is parsed as UTC; a missing or unparsable value leaves CreatedOnUtc at
        // IndexMeta's default.
        if (DateTime.TryParse(ReadString(element, CreatedOnUtcField), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var createdOnUtc))
            result.CreatedOnUtc = createdOnUtc;

        return result;
    }

    /// <summary>
    /// Builds the JSON body of the create-index request.
    /// </summary>
    public string BuildCreateIndexBody(IndexSchemaContext context)
    {
        // Nulls are dropped and languages with the same Id collapse to the first one, so each
        // language's fields and analyzers are defined once.
        context ??= new IndexSchemaContext();

        var languages = (context.Languages ?? [])
            .Where(language => language != null)
            .GroupBy(language => language.Id)
            .Select(group => group.First())
            .ToList();

        // When index settings are allowed, the window is clamped between 10000 and
        // ElasticDefaults.MaxResultWindowCap. A requested 5000 becomes 10000, and anything above
        // the cap becomes the cap. Otherwise 10000 goes into _meta and no max_result_window
        // setting is written.
        var maxResultWindow = context.AllowIndexSettings
            ? Math.Min(Math.Max(context.MaxResultWindow, DefaultMaxResultWindow), ElasticDefaults.MaxResultWindowCap)
            : DefaultMaxResultWindow;
        // Mappings are built before settings because the settings' field limit depends on the
        // mapped field count.
        var mappings = BuildMappingsObject(context, languages, maxResultWindow);

        var analysisSettings = BuildAnalysisSettings(context, languages);

        var settings = BuildSettingsObject(context, maxResultWindow,
            CountMappedFields(mappings["properties"] as JsonObject), analysisSettings);
        var wrapper = new JsonObject();
        wrapper["settings"] = settings;
        wrapper["mappings"] = mappings;

        // The result has the shape {"settings": ..., "mappings": ...} taken by the create-index
        // API.
        return wrapper.ToJsonString(_jsonOptions);
    }

    /// <summary>
    /// dynamic strict makes Elasticsearch reject any document carrying a field not listed here, so
    /// every field a document sends must be mapped in this method.
    /// </summary>
    private static JsonObject BuildMappingsObject(IndexSchemaContext context, IList<Language> languages,
        int maxResultWindow)
    {
        var documentProperties = new JsonObject();

        foreach (var field in _booleanFields)
            documentProperties[field] = TypeObject("boolean");

        foreach (var field in _intFields)
            documentProperties[field] = TypeObject("integer");

        foreach (var field in _dateFields)
            documentProperties[field] = TypeObject("date");

        foreach (var field in _keywordFields)
            documentProperties[field] = new JsonObject
            {
                ["type"] = Keyword,
                ["ignore_above"] = DefaultMaxResultWindow
            };

        foreach (var field in _doubleFields)
            documentProperties[field] = TypeObject("double");

        // Nested, so the category id, position and featured flag of one entry are matched together
        // rather than across entries.
        documentProperties[IndexFields.CategoryPositions] = NestedObject(
            (IndexFields.NestedCategoryId, "integer"),
            (IndexFields.NestedPosition, "integer"),
            (IndexFields.NestedFeatured, "boolean"));

        documentProperties[IndexFields.ManufacturerPositions] = NestedObject(
            (IndexFields.NestedManufacturerId, "integer"),
            (IndexFields.NestedPosition, "integer"),
            (IndexFields.NestedFeatured, "boolean"));

        documentProperties[IndexFields.Stats] = NestedObject(
            (IndexFields.NestedStoreId, "integer"),
            (IndexFields.NestedBestSeller, "double"),
            (IndexFields.NestedUnits, "integer"),
            (IndexFields.NestedRatingCount, "integer"),
            (IndexFields.NestedRatingAvg, "double"),
            (IndexFields.NestedRatingBayes, "double"));

        // Codes use the lowercase-folding sort normalizer, Gtin stays exact, and two text fields
        // support prefix matching and three-character fragment matching. The analyzer and
        // normalizer names used here must exist in BuildAnalysisSettings.
        documentProperties[IndexFields.Codes] = KeywordObject("zendatra_keyword_sort");
        documentProperties[IndexFields.Gtin] = KeywordObject();
        documentProperties[IndexFields.CodesPrefix] = TextObject("zendatra_prefix", "zendatra_prefix_search");
        documentProperties[IndexFields.CodesTrigram] = TextObject("zendatra_ngram");

        // Uses the same list as BuildAnalysisSettings, so every per-language analyzer referenced
        // here is also defined there.
        foreach (var language in languages)
            AddPerLanguageMappings(documentProperties, language.Id);

        return new JsonObject
        {
            ["dynamic"] = "strict",
            ["_meta"] = BuildIndexMeta(context, languages, maxResultWindow),
            ["properties"] = documentProperties
        };
    }

    /// <summary>
    /// Field names come from IndexFields.Lang with the language id. Name, variants and the
    /// localized text fields feed the all, all-with-descriptions and all-parts fields through
    /// copy_to.
    /// </summary>
    private static void AddPerLanguageMappings(JsonObject indexProperties, int languageId)
    {
        var allField = IndexFields.Lang(IndexFields.All, languageId);
        var allWithDescriptionsField = IndexFields.Lang(IndexFields.AllWithDescriptions, languageId);
        var allPartsField = IndexFields.Lang(IndexFields.AllParts, languageId);
        var textAnalyzer = IndexFields.TextAnalyzer(languageId);
        var searchAnalyzer = IndexFields.SearchAnalyzer(languageId);

        var nameField = WithCopyTo(TextObject(textAnalyzer, searchAnalyzer), allField, allWithDescriptionsField, allPartsField);
        // The name is indexed four more ways: as folded words, as 3-30 character word prefixes
        // searched with whole words, as 2-3 word shingles with single words, and as character
        // trigrams.
        nameField["fields"] = new JsonObject
        {
            [IndexFields.SubExact] = TextObject("zendatra_folded"),
            [IndexFields.SubAutocomplete] = TextObject("zendatra_word_prefix", "zendatra_word"),
            [IndexFields.SubShingle] = TextObject(ShingleFilter),
            [IndexFields.SubTrigram] = TextObject("zendatra_word_ngram")
        };
        indexProperties[IndexFields.Lang(IndexFields.Name, languageId)] = nameField;

        var variantsField = WithCopyTo(TextObject(textAnalyzer, searchAnalyzer), allField, allWithDescriptionsField, allPartsField);
        variantsField["fields"] = new JsonObject
        {
            [IndexFields.SubAutocomplete] = TextObject("zendatra_word_prefix", "zendatra_word")
        };
        indexProperties[IndexFields.Lang(IndexFields.Variants, languageId)] = variantsField;

        foreach (var field in _localizedTextFields)
            indexProperties[IndexFields.Lang(field, languageId)] =
                WithCopyTo(TextObject(textAnalyzer, searchAnalyzer), allField, allWithDescriptionsField, allPartsField);

        foreach (var field in _localizedShortFields)
            indexProperties[IndexFields.Lang(field, languageId)] =
                WithCopyTo(TextObject(textAnalyzer, searchAnalyzer), allWithDescriptionsField);

        // The copy_to targets are plain text fields. all also gets the prefix sub-field, and
        // all-parts uses the language's parts analyzers.
        indexProperties[allField] = TextObject(textAnalyzer, searchAnalyzer);
        indexProperties[allField]["fields"] = new JsonObject
        {
            [IndexFields.SubAutocomplete] = TextObject("zendatra_word_prefix", "zendatra_word")
        };
        indexProperties[allWithDescriptionsField] = TextObject(textAnalyzer, searchAnalyzer);
        indexProperties[allPartsField] = TextObject(IndexFields.PartsAnalyzer(languageId),
            IndexFields.PartsSearchAnalyzer(languageId));
        // Sort keys use the lowercase normalizer so ordering ignores case and accents; NameCompact
        // is kept exact.
        indexProperties[IndexFields.Lang(IndexFields.NameSort, languageId)] =
            KeywordObject("zendatra_keyword_lowercase");
        indexProperties[IndexFields.Lang(IndexFields.BrandSort, languageId)] =
            KeywordObject("zendatra_keyword_lowercase");
        indexProperties[IndexFields.Lang(IndexFields.NameCompact, languageId)] = KeywordObject();
    }

    /// <summary>
    /// Plugin version, site URL and creation time are carried over from the context's meta when
    /// set. Mapping version, language ids, window and unit tokens always come from the current
    /// build.
    /// </summary>
    private static JsonObject BuildIndexMeta(IndexSchemaContext context, IList<Language> languages,
        int maxResultWindow)
    {
        var current = context.Meta ?? new IndexMeta();
        // The previous default language is kept only if it is still in the list; otherwise the
        // first language id is used, or 0 when there are none.
        var languageIds = languages.Select(language => language.Id).ToList();

        // UnitTokens falls back to an empty string rather than null, so the metadata built here
        // always carries unit_tokens.
        return BuildMetaObject(new IndexMeta
        {
            MappingVersion = ElasticDefaults.MappingVersion,
            PluginVersion = string.IsNullOrEmpty(current.PluginVersion)
                ? CurrentPluginVersion
                : current.PluginVersion,
            SiteUrl = current.SiteUrl ?? string.Empty,
            LanguageIds = languageIds,
            DefaultLanguageId = languageIds.Contains(current.DefaultLanguageId)
                ? current.DefaultLanguageId
                : languageIds.FirstOrDefault(),
            MaxResultWindow = maxResultWindow,
            UnitTokens = context.Settings?.UnitTokens ?? string.Empty,
            CreatedOnUtc = current.CreatedOnUtc == default ? DateTime.UtcNow : current.CreatedOnUtc
        });
    }

    /// <summary>
    /// Shared char filters, token filters, analyzers and normalizers are defined first, then the
    /// per-language definitions that refer to the shared filters by name.
    /// </summary>
    private static JsonObject BuildAnalysisSettings(IndexSchemaContext context, IList<Language> languages)
    {
        var charFilters = new JsonObject();
        var filters = new JsonObject();
        var analyzers = new JsonObject();
        var normalizers = new JsonObject();

        charFilters[SeparatorsCharFilter] = new JsonObject
        {
            ["type"] = "pattern_replace",
            ["pattern"] = AdjacentNumberSeparatorPattern,
            ["replacement"] = " "
        };

        // Without a pattern, no units char filter is defined, and hasUnits keeps the analyzers
        // from referencing one.
        var unitsPattern = BuildUnitsPattern(context.Settings?.UnitTokens);
        var hasUnits = unitsPattern != null;
        if (hasUnits)
            charFilters[UnitsCharFilter] = new JsonObject
            {
                ["type"] = "pattern_replace",
                ["pattern"] = unitsPattern,
                ["replacement"] = ""
            };

        // ASCII folding that also keeps the unfolded token, used by the index-time text chains and
        // by zendatra_folded.
        filters[FoldPreserveOriginalFilter] = new JsonObject
        {
            ["type"] = AsciiFold,
            ["preserve_original"] = true
        };
        filters[ShingleFilter] = new JsonObject
        {
            ["type"] = "shingle",
            ["min_shingle_size"] = 2,
            ["max_shingle_size"] = 3,
            ["output_unigrams"] = true
        };
        // Edge n-grams of 1 to 20 characters at index time. The matching search analyzer truncates
        // query terms to 20, so a 25-character query still meets the 20-character prefix stored
        // for the same word.
        filters[EdgeOneTwentyFilter] = new JsonObject
        {
            ["type"] = "edge_ngram",
            ["min_gram"] = 1,
            ["max_gram"] = 20
        };
        filters[TruncateTwentyFilter] = new JsonObject
        {
            ["type"] = "truncate",
            ["length"] = TruncateLength
        };
        // Prefixes of 3 to 30 characters, searched with whole words, so a one- or two-character
        // query term finds nothing in the autocomplete sub-fields.
        filters[EdgeThreeThirtyFilter] = new JsonObject
        {
            ["type"] = "edge_ngram",
            ["min_gram"] = 3,
            ["max_gram"] = 30
        };
        filters[NgramThreeFilter] = new JsonObject
        {
            ["type"] = "ngram",
            ["min_gram"] = 3,
            ["max_gram"] = 3
        };
        filters[WdgIndexFilter] = WordDelimiterGraphFilterDefinition(true);
        filters[WdgSearchFilter] = WordDelimiterGraphFilterDefinition(false);

        // Shared analyzers referenced by name from the code and name sub-field mappings; only the
        // prefix pair applies the units char filter when it exists.
        analyzers["zendatra_folded"] = CustomAnalyzer(Standard, false, [Lowercase, FoldPreserveOriginalFilter]);
        analyzers["zendatra_prefix"] = CustomAnalyzer(Standard, hasUnits, [Lowercase, AsciiFold, EdgeOneTwentyFilter]);
        analyzers["zendatra_prefix_search"] =
            CustomAnalyzer(Standard, hasUnits, [Lowercase, AsciiFold, TruncateTwentyFilter]);
        analyzers["zendatra_ngram"] = CustomAnalyzer(Standard, false, [Lowercase, AsciiFold, NgramThreeFilter]);
        // The shingle analyzer reuses the filter's name, which works because Elasticsearch keeps
        // analyzers and token filters in separate namespaces.
        analyzers[ShingleFilter] = CustomAnalyzer(Standard, false, [Lowercase, AsciiFold, ShingleFilter]);
        analyzers["zendatra_word_prefix"] =
            CustomAnalyzer(Whitespace, false, [Lowercase, AsciiFold, EdgeThreeThirtyFilter]);
        analyzers["zendatra_word"] = CustomAnalyzer(Whitespace, false, [Lowercase, AsciiFold]);
        analyzers["zendatra_word_ngram"] = CustomAnalyzer(Whitespace, false, [Lowercase, AsciiFold, NgramThreeFilter]);

        // Two normalizers with the same definition, kept under separate names for the sort keys
        // and the code field.
        normalizers["zendatra_keyword_lowercase"] = LowercaseNormalizerDefinition();
        normalizers["zendatra_keyword_sort"] = LowercaseNormalizerDefinition();

        // Each language gets its own profile and only the synonyms that apply to it.
        foreach (var language in languages)
            AddLanguageAnalysis(charFilters, filters, analyzers, language.Id, LanguageProfiles.GetProfile(language),
                hasUnits, GetSynonymRules(context.Synonyms, language.Id));

        var analysisSettings = new JsonObject();
        if (charFilters.Count > 0)
            analysisSettings["char_filter"] = charFilters;

        analysisSettings["filter"] = filters;
        analysisSettings["analyzer"] = analyzers;
        analysisSettings["normalizer"] = normalizers;

        return analysisSettings;
    }

    /// <summary>
    /// Index-level settings are written only when AllowIndexSettings is set, while analysis is
    /// always included because the mappings refer to it.
    /// </summary>
    private static JsonObject BuildSettingsObject(IndexSchemaContext context, int maxResultWindow,
        int mappedFieldCount, JsonObject analysisSettings)
    {
        var settings = new JsonObject();

        if (context.AllowIndexSettings)
        {
            settings["number_of_shards"] = 1;

            // For a rebuild, refresh is disabled and replicas are set to 0, which speeds bulk
            // loading. These values stay in force until a later settings update changes them.
            if (context.ForRebuild)
            {
                settings["refresh_interval"] = "-1";
                settings["number_of_replicas"] = "0";
            }
            else
            {
                // auto_expand_replicas set to false stops the replica count from following the
                // number of nodes.
                settings["auto_expand_replicas"] = "false";
            }

            settings["max_result_window"] = maxResultWindow;
            // Elasticsearch's default limit is 1000 fields. Past 900 counted fields the limit
            // becomes the count plus 500; for example, 950 fields give a limit of 1450.
            if (mappedFieldCount > FieldLimitThreshold)
                settings["mapping.total_fields.limit"] = mappedFieldCount + 500;
        }

        settings["analysis"] = analysisSettings;
        return settings;
    }

    /// <summary>
    /// Counts each property once, adds each multi-field entry under fields, and recurses into
    /// nested properties. A name field with four sub-fields counts 5, and a nested object with
    /// three properties counts 4.
    /// </summary>
    private static int CountMappedFields(JsonObject target)
    {
        if (target == null)
            return 0;

        var result = 0;

        foreach (var item in target)
        {
            result++;
            if (item.Value is not JsonObject properties)
                continue;

            if (properties["fields"] is JsonObject simpleProperties)
                result += simpleProperties.Count;

            if (properties["properties"] is JsonObject nestedProperties)
                result += CountMappedFields(nestedProperties);
        }

        return result;
    }

    private static string FormatUtc(DateTime value)
    {
        // Local times are converted; Utc and Unspecified values are taken as already UTC, so an
        // unspecified time is labelled Z without shifting.
        var utcTime = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
        return utcTime.ToString(UtcDateFormat, CultureInfo.InvariantCulture);
    }

    private static bool TryReadInteger(JsonElement value, out int result)
    {
        result = 0;

        // Accepts JSON numbers and numeric strings; any other kind yields false with result 0.
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " -3 "
                // gives -3.
                return int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);

            case JsonValueKind.Number:
                if (value.TryGetInt32(out result))
                    return true;

                // Non-integral numbers within int range are truncated toward zero, so 12.9 becomes
                // 12; out-of-range values fail.
                if (value.TryGetDouble(out var number) &&
                    number >= int.MinValue && number <= int.MaxValue)
                {
                    result = (int)number;
                    return true;
                }

                return false;
        }

        return false;
    }

    /// <summary>
    /// Missing or unreadable properties read as 0.
    /// </summary>
    private static int ReadInteger(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var value) && TryReadInteger(value, out int result)
            ? result
            : 0;
    }

    /// <summary>
    /// Numbers are returned as their raw JSON text; other non-string kinds, including null, give an
    /// empty string.
    /// </summary>
    private static string ReadString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
            return string.Empty;

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            _ => string.Empty
        };
    }
}

#endregion
