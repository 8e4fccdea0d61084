/*
 * Turns a store language's culture and SEO code into a LanguageProfile, a plain blueprint of
 * filter names, stopword sets, elision articles, character mappings and regex stemmers for one
 * language. GetProfile first resolves a short code with GetLanguageCode, then BuildProfile fills a
 * fresh profile by switching on that code. Neither class builds an analyzer itself; the profile
 * only carries names and lists for other code to read. The static arrays are shared, but each
 * profile gets its own list copies. The one shared PatternStemmer exposes only getters.
 */
using System.Text.RegularExpressions;
using Nop.Core.Domain.Localization;

namespace MelveVo.Plugin.Search.Elastic.Services.Index;

public class PatternStemmer
{
    /// <summary>
    /// The regex is compiled once here, so every Apply call reuses it. An invalid pattern throws
    /// from the Regex constructor. For the static CustomPatternStemmer field, that would surface as
    /// a type-initialization failure of LanguageProfiles.
    /// </summary>
    public PatternStemmer(string pattern, string replacement)
    {
        Pattern = pattern;
        Replacement = replacement;
        Regex = new(pattern, RegexOptions.CultureInvariant);
    }

    public string Pattern { get; }
    public string Replacement { get; }
    public Regex Regex { get; }

    /// <summary>
    /// Null and empty tokens come back unchanged without touching the regex. Otherwise
    /// Regex.Replace rewrites every match, not just the first, and the replacement may refer to
    /// groups such as $1.
    /// </summary>
    public string Apply(string token)
    {
        return string.IsNullOrEmpty(token) ? token : Regex.Replace(token, Replacement);
    }
}

public class LanguageProfile
{
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the lists, this has no initializer and stays null unless BuildProfile sets it.
    /// </summary>
    public string LowercaseLanguage { get; set; }

    public bool StripApostrophe { get; set; }

    public IList<string> ElisionArticles { get; set; } = new List<string>();

    public IList<string> NormalizationFilters { get; set; } = new List<string>();

    public IList<string> StemmerLanguages { get; set; } = new List<string>();

    /// <summary>
    /// Holds the name of a predefined stopword set and stays null for codes that set none.
    /// CustomStopwords carries explicit words instead.
    /// </summary>
    public string Stopwords { get; set; }

    public IList<string> CustomStopwords { get; set; } = new List<string>();

    public IList<string> CharMappings { get; set; } = new List<string>();

    public IList<PatternStemmer> PatternStemmers { get; set; } = new List<PatternStemmer>();

    public bool IsCjk { get; set; }

    /// <summary>
    /// True when either kind of stemming is present. A profile that has only PatternStemmers still
    /// counts, while a profile with only stopwords or elision does not.
    /// </summary>
    public bool HasStemmer => StemmerLanguages.Any() || PatternStemmers.Any();

    /// <summary>
    /// Chains the stemmers in list order, each one working on the previous output. With an empty
    /// list the seed token is returned as is.
    /// </summary>
    public string ApplyPatternStemmers(string token)
    {
        return PatternStemmers.Aggregate(token, (current, stemmer) => stemmer.Apply(current));
    }

}

/// <summary>
/// Static registry of per-language analyzer blueprints.
/// </summary>
public static class LanguageProfiles
{
    private static readonly string[] FrenchElisionArticles =
    [
        "l", "m", "t", "qu", "n", "s", "j", "d", "c", "jusqu", "quoiqu", "lorsqu", "puisqu"
    ];

    private static readonly string[] ItalianElisionArticles =
    [
        "c", "l", "all", "dall", "dell", "nell", "sull", "coll", "pell", "gl", "agl", "dagl", "degl",
        "negl", "sugl", "un", "m", "t", "s", "v", "d"
    ];

    private static readonly string[] BasicElisionArticles =
    [
        "d", "l", "m", "n", "s", "t"
    ];

    private static readonly string[] ControlCharMappings =
    [
        "UNREADABLE_MAPPING_1",
        "UNREADABLE_MAPPING_2",
        "UNREADABLE_MAPPING_3",
        "UNREADABLE_MAPPING_4",
        "UNREADABLE_MAPPING_5",
        "UNREADABLE_MAPPING_6",
        "UNREADABLE_MAPPING_7"
    ];

    private static readonly PatternStemmer CustomPatternStemmer = new(
        pattern: "UNREADABLE_PATTERN",
        replacement: "UNREADABLE_REPLACEMENT");

    private static readonly string[] CustomStopwordList =
    [
        "UNREADABLE_STOPWORD_01", "UNREADABLE_STOPWORD_02", "UNREADABLE_STOPWORD_03", "UNREADABLE_STOPWORD_04",
        "UNREADABLE_STOPWORD_05", "UNREADABLE_STOPWORD_06", "UNREADABLE_STOPWORD_07", "UNREADABLE_STOPWORD_08",
        "UNREADABLE_STOPWORD_09", "UNREADABLE_STOPWORD_10", "UNREADABLE_STOPWORD_11", "UNREADABLE_STOPWORD_12",
        "UNREADABLE_STOPWORD_13", "UNREADABLE_STOPWORD_14", "UNREADABLE_STOPWORD_15", "UNREADABLE_STOPWORD_16",
        "UNREADABLE_STOPWORD_17", "UNREADABLE_STOPWORD_18", "UNREADABLE_STOPWORD_19", "UNREADABLE_STOPWORD_20",
        "UNREADABLE_STOPWORD_21", "UNREADABLE_STOPWORD_22", "UNREADABLE_STOPWORD_23", "UNREADABLE_STOPWORD_24",
        "UNREADABLE_STOPWORD_25", "UNREADABLE_STOPWORD_26", "UNREADABLE_STOPWORD_27", "UNREADABLE_STOPWORD_28",
        "UNREADABLE_STOPWORD_29", "UNREADABLE_STOPWORD_30", "UNREADABLE_STOPWORD_31", "UNREADABLE_STOPWORD_32",
        "UNREADABLE_STOPWORD_33", "UNREADABLE_STOPWORD_34", "UNREADABLE_STOPWORD_35", "UNREADABLE_STOPWORD_36",
        "UNREADABLE_STOPWORD_37", "UNREADABLE_STOPWORD_38", "UNREADABLE_STOPWORD_39", "UNREADABLE_STOPWORD_40",
        "UNREADABLE_STOPWORD_41", "UNREADABLE_STOPWORD_42", "UNREADABLE_STOPWORD_43", "UNREADABLE_STOPWORD_44",
        "UNREADABLE_STOPWORD_45", "UNREADABLE_STOPWORD_46", "UNREADABLE_STOPWORD_47", "UNREADABLE_STOPWORD_48",
        "UNREADABLE_STOPWORD_49", "UNREADABLE_STOPWORD_50", "UNREADABLE_STOPWORD_51", "UNREADABLE_STOPWORD_52",
        "UNREADABLE_STOPWORD_53", "UNREADABLE_STOPWORD_54", "UNREADABLE_STOPWORD_55", "UNREADABLE_STOPWORD_56",
        "UNREADABLE_STOPWORD_57", "UNREADABLE_STOPWORD_58", "UNREADABLE_STOPWORD_59", "UNREADABLE_STOPWORD_60",
        "UNREADABLE_STOPWORD_61", "UNREADABLE_STOPWORD_62", "UNREADABLE_STOPWORD_63", "UNREADABLE_STOPWORD_64",
        "UNREADABLE_STOPWORD_65", "UNREADABLE_STOPWORD_66", "UNREADABLE_STOPWORD_67", "UNREADABLE_STOPWORD_68",
        "UNREADABLE_STOPWORD_69", "UNREADABLE_STOPWORD_70", "UNREADABLE_STOPWORD_71", "UNREADABLE_STOPWORD_72",
        "UNREADABLE_STOPWORD_73", "UNREADABLE_STOPWORD_74", "UNREADABLE_STOPWORD_75", "UNREADABLE_STOPWORD_76",
        "UNREADABLE_STOPWORD_77", "UNREADABLE_STOPWORD_78", "UNREADABLE_STOPWORD_79", "UNREADABLE_STOPWORD_80",
        "UNREADABLE_STOPWORD_81", "UNREADABLE_STOPWORD_82", "UNREADABLE_STOPWORD_83", "UNREADABLE_STOPWORD_84",
        "UNREADABLE_STOPWORD_85", "UNREADABLE_STOPWORD_86", "UNREADABLE_STOPWORD_87", "UNREADABLE_STOPWORD_88"
    ];

    /// <summary>
    /// Matching is ordinal and case-sensitive. That is why every lookup first passes through
    /// NormalizeCode, which lowercases.
    /// </summary>
    private static readonly HashSet<string> KnownLocales = new(StringComparer.Ordinal)
    {
        "UNREADABLE_LOCALE_01", "UNREADABLE_LOCALE_02", "UNREADABLE_LOCALE_03", "UNREADABLE_LOCALE_04",
        "UNREADABLE_LOCALE_05", "UNREADABLE_LOCALE_06", "UNREADABLE_LOCALE_07", "UNREADABLE_LOCALE_08",
        "UNREADABLE_LOCALE_09", "UNREADABLE_LOCALE_10", "UNREADABLE_LOCALE_11", "UNREADABLE_LOCALE_12",
        "UNREADABLE_LOCALE_13", "UNREADABLE_LOCALE_14", "UNREADABLE_LOCALE_15", "UNREADABLE_LOCALE_16",
        "UNREADABLE_LOCALE_17", "UNREADABLE_LOCALE_18", "UNREADABLE_LOCALE_19", "UNREADABLE_LOCALE_20",
        "UNREADABLE_LOCALE_21", "UNREADABLE_LOCALE_22", "UNREADABLE_LOCALE_23", "UNREADABLE_LOCALE_24",
        "UNREADABLE_LOCALE_25"
    };

    // -------------------------------------------------------------------
    // Code resolution
    // -------------------------------------------------------------------

    private static string NormalizeCode(string languageCulture)
    {
        // Null or blank input becomes empty. Otherwise it trims, turns underscores into hyphens
        // and lowercases invariantly, so " en_US " becomes "en-us".
        return string.IsNullOrWhiteSpace(languageCulture)
            ? string.Empty
            : languageCulture.Trim().Replace('_', '-').ToLowerInvariant();
    }

    private static string Primary(string normalized)
    {
        if (string.IsNullOrEmpty(normalized))
        {
            return string.Empty;
        }

        // Keeps only the part before the first hyphen: "en-us" gives "en", while "en" with no
        // hyphen comes back whole.
        var sep = normalized.IndexOf('-');
        return sep >= 0 ? normalized[..sep] : normalized;
    }

    // Falls back to UniqueSeoCode when the culture's primary subtag is not a
    // known locale.
    public static string GetLanguageCode(string languageCulture, string uniqueSeoCode)
    {
        // The culture is tried first, so a known culture primary wins even when the SEO code
        // differs.
        var byCulture = Primary(NormalizeCode(languageCulture));

        if (KnownLocales.Contains(byCulture))
        {
            return byCulture;
        }

        var bySeo = Primary(NormalizeCode(uniqueSeoCode));

        if (KnownLocales.Contains(bySeo))
        {
            return bySeo;
        }

        // When neither primary is known, the culture's primary is still preferred if non-empty,
        // else the SEO primary, which may be empty. For example, culture "ab-CD" with an unknown
        // "ab" and blank SEO code yields "ab". That code then matches no case in BuildProfile only
        // if it differs from every case label.
        return !string.IsNullOrEmpty(byCulture) ? byCulture : bySeo;
    }

    // -------------------------------------------------------------------
    // Profile lookup
    // -------------------------------------------------------------------

    public static LanguageProfile GetProfile(string languageCulture, string uniqueSeoCode)
    {
        // The full normalized culture is passed alongside the short code so BuildProfile can tell
        // regional variants apart. Only one case uses it.
        return BuildProfile(GetLanguageCode(languageCulture, uniqueSeoCode), NormalizeCode(languageCulture));
    }

    public static LanguageProfile GetProfile(Language language)
    {
        // A null language gives a profile with an empty code. It matches no switch case, so every
        // field keeps its default and HasStemmer is false.
        return language is null
            ? BuildProfile(string.Empty, string.Empty)
            : GetProfile(language.LanguageCulture, language.UniqueSeoCode);
    }

    // -------------------------------------------------------------------
    // Profile construction — one per supported locale.
    // -------------------------------------------------------------------

    private static LanguageProfile BuildProfile(string resolved, string normalizedCulture)
    {
        // Any code without a case, including empty, falls through the switch untouched. The
        // profile then has empty lists, null Stopwords and LowercaseLanguage, and IsCjk false.
        var profile = new LanguageProfile { Code = resolved ?? string.Empty };

        switch (profile.Code)
        {
            case "en":
                // Two stemmer names are stored in this order; the list keeps that order for
                // whoever reads it.
                profile.StemmerLanguages = new List<string> { "possessive_english", "light_english" };
                profile.Stopwords = "_english_";
                break;

            case "it":
                // Article+apostrophe contractions ("l'arte", "dell'amore") survive
                // whitespace tokenization as single tokens. The elision token filter
                // strips them to the bare noun so the inflection stemmer can act.
                profile.ElisionArticles = ItalianElisionArticles.ToList();
                // Each case assigns a new list, and static arrays are copied with ToList, so
                // changing one profile's lists cannot alter the shared arrays or other profiles.
                profile.StemmerLanguages = new List<string> { "light_italian" };
                profile.Stopwords = "_italian_";
                break;

            case "nl":
                profile.StemmerLanguages = new List<string> { "dutch" };
                profile.Stopwords = "_dutch_";
                break;

            case "fr":
                // French gets its own elision article list, but unlike the Italian case its
                // stemmer is a single light variant, the same pattern as the Italian case.
                profile.ElisionArticles = FrenchElisionArticles.ToList();
                profile.StemmerLanguages = new List<string> { "light_french" };
                profile.Stopwords = "_french_";
                break;

            case "de":
                // German is the only readable case that adds a normalization filter besides
                // stemmer and stopwords.
                profile.NormalizationFilters = new List<string> { "german_normalization" };
                profile.StemmerLanguages = new List<string> { "light_german" };
                profile.Stopwords = "_german_";
                break;

            case "hi":
                profile.StemmerLanguages = new List<string> { "hindi" };
                profile.Stopwords = "_hindi_";
                break;

            case "UNREADABLE_CODE_C1":
                // This case has elision articles and stopwords but no stemmer, so HasStemmer is
                // false for it.
                profile.ElisionArticles = BasicElisionArticles.ToList();
                profile.Stopwords = "UNREADABLE_STOPWORDS_C1";
                break;

            case "UNREADABLE_CODE_E2":
                profile.StemmerLanguages = new List<string> { "UNREADABLE_STEMMER_E2" };
                profile.Stopwords = "UNREADABLE_STOPWORDS_E2";
                break;

            case "UNREADABLE_CODE_P1":
                profile.StemmerLanguages = new List<string> { "UNREADABLE_STEMMER_P1" };
                // The check is ordinal on the normalized culture, so the suffix is compared
                // against the lowercased, hyphenated form. Cultures without it get the default
                // stopword set.
                profile.Stopwords = normalizedCulture.EndsWith("UNREADABLE_SUFFIX_P1", StringComparison.Ordinal)
                    ? "UNREADABLE_STOPWORDS_P1_VARIANT"
                    : "UNREADABLE_STOPWORDS_P1";
                break;

            case "UNREADABLE_CODE_R1":
                profile.StemmerLanguages = new List<string> { "UNREADABLE_STEMMER_R1" };
                profile.Stopwords = "UNREADABLE_STOPWORDS_R1";
                break;

            case "UNREADABLE_CODE_U1":
                // This is the only case that uses character mappings and the regex stemmer, and it
                // has no named Stopwords. Its words come from CustomStopwords instead.
                profile.CharMappings = ControlCharMappings.ToList();
                profile.PatternStemmers = new List<PatternStemmer> { CustomPatternStemmer };
                // Distinct with ordinal comparison drops repeated entries from the static list
                // while keeping first-seen order; case variants count as different words.
                profile.CustomStopwords = CustomStopwordList.Distinct(StringComparer.Ordinal).ToList();
                break;

            case "UNREADABLE_CODE_S1":
                profile.StemmerLanguages = new List<string> { "UNREADABLE_STEMMER_S1" };
                profile.Stopwords = "UNREADABLE_STOPWORDS_S1";
                break;

            case "UNREADABLE_CODE_F2":
                profile.StemmerLanguages = new List<string> { "UNREADABLE_STEMMER_F2" };
                profile.Stopwords = "UNREADABLE_STOPWORDS_F2";
                break;

            case "UNREADABLE_CODE_N2":
            // Both codes fall into one branch and get identical stemmer and stopword settings.
            case "UNREADABLE_CODE_N3":
                profile.StemmerLanguages = new List<string> { "UNREADABLE_STEMMER_N2" };
                profile.Stopwords = "UNREADABLE_STOPWORDS_N2";
                break;

            case "UNREADABLE_CODE_D2":
                profile.StemmerLanguages = new List<string> { "UNREADABLE_STEMMER_D2" };
                profile.Stopwords = "UNREADABLE_STOPWORDS_D2";
                break;

            case "UNREADABLE_CODE_C2":
                profile.StemmerLanguages = new List<string> { "UNREADABLE_STEMMER_C2" };
                profile.Stopwords = "UNREADABLE_STOPWORDS_C2";
                break;

            case "UNREADABLE_CODE_R2":
                profile.StemmerLanguages = new List<string> { "UNREADABLE_STEMMER_R2" };
                profile.Stopwords = "UNREADABLE_STOPWORDS_R2";
                break;

            case "UNREADABLE_CODE_T1":
                // This case alone sets StripApostrophe, and it pairs it with a LowercaseLanguage
                // that reuses the stemmer's language name.
                profile.StripApostrophe = true;
                profile.LowercaseLanguage = "UNREADABLE_LANGUAGE_T1";
                profile.StemmerLanguages = new List<string> { "UNREADABLE_LANGUAGE_T1" };
                profile.Stopwords = "UNREADABLE_STOPWORDS_T1";
                break;

            case "UNREADABLE_CODE_E3":
                // Like the case above, this sets LowercaseLanguage to the same name as its
                // stemmer, but leaves StripApostrophe false.
                profile.LowercaseLanguage = "UNREADABLE_LANGUAGE_E3";
                profile.StemmerLanguages = new List<string> { "UNREADABLE_LANGUAGE_E3" };
                profile.Stopwords = "UNREADABLE_STOPWORDS_E3";
                break;

            case "UNREADABLE_CODE_A1":
                profile.NormalizationFilters = new List<string> { "UNREADABLE_FILTER_1", "UNREADABLE_FILTER_2" };
                profile.StemmerLanguages = new List<string> { "UNREADABLE_STEMMER_A1" };
                profile.Stopwords = "UNREADABLE_STOPWORDS_A1";
                break;

            case "UNREADABLE_CODE_F3":
                // Three normalization filters and stopwords, but no stemmer, so HasStemmer is
                // false here.
                profile.NormalizationFilters = new List<string> { "UNREADABLE_FILTER_1", "UNREADABLE_FILTER_2", "UNREADABLE_FILTER_3" };
                profile.Stopwords = "UNREADABLE_STOPWORDS_F3";
                break;

            case "zh":
            case "ja":
            case "ko":
                // These codes only set the flag; they get no stemmer, stopwords or elision, so any
                // special handling has to key off IsCjk.
                profile.IsCjk = true;
                break;
        }

        return profile;
    }
}
