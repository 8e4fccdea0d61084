/*
 * Maps a language profile code and a stopword list name to a fixed array of extra words, read from
 * a static table keyed by "profile|list". The one public method normalizes the profile code and
 * then does a single dictionary lookup. The table is built once and never changed, so calls need
 * no particular order.
 */
namespace MelveVo.Plugin.Search.Elastic.Services.Index;

/// <summary>
/// Extra word forms per language profile and stopword list.
/// </summary>
public static class StopwordForms
{
    /// <summary>
    /// Returns extra forms for the given language and stopword list, or empty.
    /// </summary>
    public static IList<string> GetExtraForms(string profileCode, string stopwordList)
    {
        // A null or empty argument returns an empty array without a lookup, so unset settings are
        // harmless. Callers get a fixed-size array through IList, so calling Add or Remove on the
        // result throws NotSupportedException.
        if (string.IsNullOrEmpty(profileCode) || string.IsNullOrEmpty(stopwordList))
            return Array.Empty<string>();

        // Only the exact code "en" becomes "en-US", and every key shown starts with "en-US". So
        // "en" with "__french_constructions_v1__" finds the French array, while "EN" or "en-GB"
        // are left unchanged and find no entry.
        var key = profileCode == "en" ? "en-US" : profileCode;
        // The key joins profile and list with a pipe. For example, ("en-US",
        // "__dutch_constructions_v1__") becomes "en-US|__dutch_constructions_v1__" and returns its
        // eight words, and any other pair returns an empty array. A hit hands back the shared
        // stored array itself, so writing into it changes what later calls return.
        return Forms.TryGetValue($"{key}|{stopwordList}", out var forms) ? forms : Array.Empty<string>();
    }

    /// <summary>
    /// Ordinal comparison means keys must match exactly, including case, with no culture rules.
    /// Each array is returned as stored, keeping its order and any repeated words.
    /// </summary>
    private static readonly Dictionary<string, string[]> Forms = new(StringComparer.Ordinal)
    {
["en-US|__da_dutch_sequence_v1__"] = new[] { "als", "altijd", "bij", "daad", "dan", "die", "of", "om", "ook", "op", "soms", "ten", "tot", "voor", "zelf", "zich", "zij", "zijn" },
["en-US|__danish_conjunction_or_particle_v1__"] = new[] { "at", "for", "ikke", "om", "på" },
["en-US|__dutch_constructions_v1__"] = new[] { "binnen", "den", "geen", "mag", "niet", "over", "waar", "wel" },
["en-US|__dutch_personal_pronoun_sequence_v1__"] = new[] { "alleen", "als", "altijd", "bent", "beste", "bij", "blijkt", "daad", "dan", "dat", "deze", "die", "dit", "echt", "een", "er", "eraan", "erbij", "erin", "erna", "eveneens", "eigen", "eerste", "elkaar", "enig", "er", "erg", "ergens", "eveneens", "gaan", "geheel", "genoeg", "graag", "had", "heel", "heb", "heeft", "hem", "hen", "het", "hetgeen", "hier", "hij", "hun", "hoe", "hoeft", "hoor", "hun", "ik", "ikzelf", "in", "is", "ja", "je", "jezelf", "juist", "kan", "ken", "klaar", "kon", "kun", "laat", "liet", "lijkt", "maar", "me", "meer", "men", "met", "mezelf", "mij", "mijn", "mijzelf", "misschien", "mocht", "mogen", "moest", "moet", "moeten", "mogen", "mr", "mrs", "nadat", "naar", "net", "nooit", "om", "omdat", "of", "ok", "om", "omdat", "onszelf", "ons", "ook", "op", "over", "partly", "praten", "reeds", "rond", "sedert", "slechts", "sint", "sommige", "soms", "spoedig", "steeds", "terwijl", "tijdens", "toe", "terwijl", "tot", "totdat", "tussen", "tegen", "toch", "tot", "totdat", "un", "uit", "uw", "uitgezonderd", "uw", "uwe", "vaak", "van", "vanuit", "vanwege", "vanaf", "veel", "warm", "weer", "werd", "want", "wat", "wel", "wie", "wier", "wij", "wijzelf", "zal", "zich", "zij", "zijn", "zou", "zouden", "zo", "zodat", "zoiets", "zonder", "zullen", "zult", "zulk", "zullen", "en", "er", "eraan", "erbij", "erin", "ermee", "erna", "erbij", "eveneens", "eigen", "eerste", "elkaar", "enig", "er", "erg", "ergens", "eveneens" },
["en-US|__english_constructions_v1__"] = new[] { "had", "has", "if", "or", "and", "is", "been", "#r#u#y#r#n#g#s#q#v#", "#r#u#y#r#n#g#s#r#u#y#r#n#g#", "#r#u#y#r#n#g#s#s#q#v#", "don", "#r#u#y#r#n#g#s#t#s#v#", "#r#u#y#r#n#g#s#ggg#", "so" },
["en-US|__english_personal_pronoun_v1__"] = new[] { "a", "across", "against", "al", "albeit", "an", "any", "are", "are", "as", "at", "be", "because", "been", "been", "but", "by", "can", "cannot", "could", "did", "do", "does", "doing", "done", "down", "during", "each", "either", "even", "few", "for", "from", "further", "had", "has", "have", "having", "he", "her", "here", "here", "hers", "herself", "hers", "him", "himself", "his", "how", "how", "i", "i", "i", "i", "into", "is", "is", "it", "its", "itself", "itsself", "itself", "just", "less", "like", "ll", "m", "me", "more", "most", "much", "my", "myself", "myself", "namely", "needs", "neither", "no", "nor", "not", "o", "of", "off", "often", "on", "once", "only", "or", "other", "our", "ours", "ourselves", "out", "over", "own", "re", "rather", "s", "same", "she", "she", "she", "she", "she", "she", "she", "she", "since", "so", "so", "so", "some", "such", "such", "t", "than", "than", "than", "them", "themselves", "then", "then", "then", "thereof", "these", "they", "they", "they", "they", "this", "through", "till", "to", "together", "too", "under", "until", "ve", "w", "was", "was", "we", "were", "what", "when", "where", "which", "while", "whom", "who", "why", "will", "with", "within", "without", "with", "without", "would", "y", "you", "your", "yours", "yourself", "yourself" },
["en-US|__french_constructions_v1__"] = new[] { "au", "aucun", "autre", "autres", "avec", "aux", "ce", "cela", "cet", "cette", "comme", "jusqu", "nous", "par", "parmi", "pas", "pour", "tout", "toute", "toutes", "vous" },
    };
}
