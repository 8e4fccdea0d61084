/*
 * Turns free text into search keys that can be compared. NormalizeForSearch is the base step: it
 * lower-cases text and strips non-spacing accent marks. NormalizePhrase and CompactIdentifier
 * build on its output, Tokenize builds on NormalizePhrase, and CompactNGrams and LooksLikeCode
 * work from Tokenize. GtinForms and IsValidGtin handle numeric trade item codes on their own, and
 * FoldLikeLucene folds single characters through FoldChar and the FoldMap table without
 * lower-casing. Every method is static, and the read-only FoldMap is the only shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

namespace MelveVo.Plugin.Search.Elastic.Services.Index;

public static class CodeNormalizer
{
    //lower case with diacritics stripped
    public static string NormalizeForSearch(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Lower-casing comes first, then decomposition (FormD) splits an accented letter into its
        // base letter plus separate combining marks, so 'É' becomes 'e' followed by an acute mark
        // that the loop then drops.
        var decomposed = text.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);

        foreach (var ch in decomposed)
        {
            //drop combining (accent) marks
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(ch);
            }
        }

        // Recomposing to FormC rejoins any combining sequence that survives the filter; letters
        // that have no decomposition, such as ø, pass through as they are.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    //normalized phrase - words joined by single spaces (punctuation collapsed away)
    public static string NormalizePhrase(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var folded = NormalizeForSearch(text);
        var sb = new StringBuilder(folded.Length);

        //punctuation acts as a word separator
        var pendingSeparator = false;

        foreach (var ch in folded)
        {
            if (char.IsLetterOrDigit(ch))
            {
                // A space is written only between two letter/digit runs. The length check stops a
                // leading space, and separators after the last run are never flushed, so ", Hello
                // -- World!" gives "hello world".
                if (pendingSeparator && sb.Length > 0)
                {
                    sb.Append(' ');
                }

                pendingSeparator = false;
                sb.Append(ch);
            }
            else
            {
                pendingSeparator = true;
            }
        }

        return sb.ToString();
    }

    //lower case letters/digits only - numeric codes match whether or not separators are used (a-12-345 -> a12345)
    public static string CompactIdentifier(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var folded = NormalizeForSearch(text);
        var sb = new StringBuilder(folded.Length);

        // Example: "Ñ.7-B" folds to "n.7-b", and keeping only letters and digits gives "n7b".
        foreach (var ch in folded)
        {
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(ch);
            }
        }

        return sb.ToString();
    }

    //query tokens
    public static IList<string> Tokenize(string text)
    {
        var phrase = NormalizePhrase(text);

        if (string.IsNullOrEmpty(phrase))
        {
            return new List<string>();
        }

        // NormalizePhrase already leaves single spaces with none at either end, so the split
        // yields exactly the words. A new list is returned on every call, and it is empty for
        // null, empty or all-punctuation input.
        return phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    //contiguous token runs up to maxN (bigrams, trigrams...) joined without a separator (sr 23 -> sr23)
    public static IList<string> CompactNGrams(string text, int maxN = 3, int maxItems = 64)
    {
        var tokens = Tokenize(text);
        var grams = new List<string>();

        // Grams are produced by length: all single tokens first, then pairs, then triples, so when
        // maxItems cuts the list short it is the longer runs that are lost. Example: "SR 23 x"
        // gives tokens sr, 23 and x; n=1 adds sr and 23 (x is one char), n=2 adds sr23 and 23x,
        // and n=3 adds sr23x. A maxN below 1 gives an empty list.
        for (var n = 1; n <= maxN; n++)
        {
            for (var start = 0; start + n <= tokens.Count; start++)
            {
                // Tokens are joined with no separator, so a run can equal an earlier gram, as "ab"
                // does from tokens a, b, ab; the check below drops such repeats.
                var gram = string.Concat(tokens.Skip(start).Take(n));

                //single char pieces are skipped
                if (gram.Length < 2 || grams.Contains(gram))
                {
                    continue;
                }

                grams.Add(gram);

                // The check follows the add, so at most maxItems grams come back for any positive
                // limit.
                if (grams.Count >= maxItems)
                {
                    return grams;
                }
            }
        }

        return grams;
    }

    //short query (up to three tokens, four chars or more) holding a digit
    public static bool LooksLikeCode(string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return false;
        }

        var tokens = Tokenize(query);

        if (tokens.Count == 0 || tokens.Count > 3)
        {
            return false;
        }

        // Length is counted on the tokens joined without spaces: "SR-23" gives sr23, four chars
        // with a digit, so the result is true; "a1" is too short, and four or more words are
        // rejected above.
        var folded = string.Concat(tokens);

        return folded.Length >= 4 && folded.Any(char.IsDigit);
    }

    //GTIN formatting variants of a numeric value - padded to GTIN-14 plus the raw form - empty if not GTIN-length and valid
    public static IList<string> GtinForms(string value)
    {
        var result = new List<string>();

        if (string.IsNullOrWhiteSpace(value))
        {
            return result;
        }

        // Only whitespace and hyphens are removed; any other non-digit, such as a dot, fails the
        // digit test below.
        var digits = new string(value.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());

        // Accepted lengths are 8, 12, 13 and 14 digits, and the check digit must also match.
        if ((digits.Length != 8 && digits.Length is not (>= 12 and <= 14)) || !digits.All(char.IsDigit) || !IsValidGtin(digits))
        {
            return result;
        }

        // Leading zeros add nothing to the weighted sum and leave each digit's position from the
        // right unchanged, so the padded form keeps a valid check digit. An 8-digit value gains
        // six zeros, and a 14-digit value yields a single entry because padding leaves it equal.
        var padded = digits.PadLeft(14, '0');

        result.Add(padded);

        if (!string.Equals(padded, digits, StringComparison.Ordinal))
        {
            result.Add(digits);
        }

        return result;
    }

    //GTIN checksum - weights 3/1 from the right
    public static bool IsValidGtin(string digits)
    {
        // Only a minimum length is enforced here; GtinForms applies the exact list of lengths.
        if (string.IsNullOrEmpty(digits) || digits.Length < 8 || !digits.All(char.IsDigit))
        {
            return false;
        }

        var sum = 0;

        // The last digit is the check digit, so the sum starts one place to its left. That digit
        // has weight 3, and the weights alternate 1, 3 moving left. Example 96385074: 7*3 + 0 +
        // 5*3 + 8 + 3*3 + 6 + 9*3 = 86, so the check is (10-6)%10 = 4, which equals the last
        // digit.
        for (var i = digits.Length - 2; i >= 0; i--)
        {
            var d = digits[i] - '0';
            var fromRight = digits.Length - 2 - i;

            sum += fromRight % 2 == 0 ? d * 3 : d;
        }

        // The outer % 10 turns a sum that is already a multiple of 10 into check digit 0 rather
        // than 10.
        var check = (10 - (sum % 10)) % 10;

        return check == digits[^1] - '0';
    }

    /// <summary>
    /// Values are the folded forms, and some entries map a char to itself. FoldChar consults this
    /// table before its decomposition rule, so an entry decides the result for any char it lists.
    /// </summary>
    private static readonly Dictionary<char, string> FoldMap = new()
    {
        ['Æ'] = "æ", ['Ð'] = "ð", ['Ø'] = "ø", ['Þ'] = "þ", ['ß'] = "ß", ['æ'] = "æ", ['ð'] = "ð", ['ø'] = "ø", ['þ'] = "þ",
        ['Đ'] = "ð", ['đ'] = "ð", ['Ħ'] = "ħ", ['ħ'] = "ħ", ['ı'] = "i", ['Ĳ'] = "ĳ", ['ĳ'] = "ĳ", ['ĸ'] = "ĸ",
        ['Ŀ'] = "ŀ", ['ŀ'] = "ŀ", ['Ł'] = "ł", ['ł'] = "ł", ['ŉ'] = "ŉ", ['Ŋ'] = "ŋ", ['ŋ'] = "ŋ",
        ['Œ'] = "œ", ['œ'] = "œ", ['Ŧ'] = "ŧ", ['ŧ'] = "ŧ", ['ſ'] = "s",
        ['ƀ'] = "ƀ", ['Ɓ'] = "ɓ", ['Ƃ'] = "ƃ", ['ƃ'] = "ƃ", ['Ɔ'] = "ɔ", ['Ƈ'] = "ƈ", ['ƈ'] = "ƈ", ['Ɖ'] = "ð", ['Ɗ'] = "ɗ", ['Ƌ'] = "ƌ", ['ƌ'] = "ƌ",
        ['Ǝ'] = "ǝ", ['Ə'] = "ə", ['Ɛ'] = "ɛ", ['Ƒ'] = "ƒ", ['ƒ'] = "ƒ", ['Ɠ'] = "ɠ", ['ƕ'] = "ƕ", ['Ɩ'] = "ɩ", ['Ɨ'] = "ɩ", ['Ƙ'] = "ƙ", ['ƙ'] = "ƙ", ['ƚ'] = "ƚ",
        ['Ɯ'] = "ɯ", ['Ɲ'] = "ŋ", ['ƞ'] = "ŋ", ['Ɵ'] = "ɵ", ['Ƥ'] = "ƥ", ['ƥ'] = "ƥ", ['ƫ'] = "ƫ", ['Ƭ'] = "ƭ", ['ƭ'] = "ƭ", ['Ʈ'] = "ʈ", ['Ʋ'] = "ʋ",
        ['Ƴ'] = "ƴ", ['ƴ'] = "ƴ", ['Ƶ'] = "ƶ", ['ƶ'] = "ƶ", ['ƿ'] = "ƿ",
        ['Ǆ'] = "ǆ", ['ǅ'] = "ǅ", ['ǆ'] = "ǆ", ['Ǉ'] = "ǉ", ['ǈ'] = "ǈ", ['ǉ'] = "ǉ", ['Ǌ'] = "ǌ", ['ǋ'] = "ǋ", ['ǌ'] = "ǌ", ['ǝ'] = "ǝ",
        ['Ǣ'] = "ǣ", ['ǣ'] = "ǣ", ['Ǥ'] = "ǥ", ['ǥ'] = "ǥ", ['ǧ'] = "ǧ", ['Ǳ'] = "ǳ", ['ǲ'] = "ǲ", ['ǳ'] = "ǳ",
        ['Ƕ'] = "ƕ", ['Ƿ'] = "ƿ", ['Ǽ'] = "ǽ", ['ǽ'] = "ǽ", ['Ǿ'] = "ǿ", ['ǿ'] = "ǿ",
        ['Ȝ'] = "ȝ", ['ȝ'] = "ȝ", ['Ƞ'] = "ƞ", ['ȡ'] = "ȡ", ['Ȣ'] = "ȣ", ['ȣ'] = "ȣ", ['Ȥ'] = "ȥ", ['ȥ'] = "ȥ",
        ['ȴ'] = "ȴ", ['ȵ'] = "ȵ", ['ȶ'] = "ȶ", ['ȷ'] = "ȷ", ['ȸ'] = "ȸ", ['ȹ'] = "ȹ", ['Ⱥ'] = "ⱥ", ['Ȼ'] = "ȼ", ['ȼ'] = "ȼ", ['Ƚ'] = "ƚ", ['Ⱦ'] = "ⱦ",
        ['ȿ'] = "ȿ", ['ɀ'] = "ɀ", ['Ƀ'] = "ƀ", ['Ʉ'] = "ʉ", ['Ʌ'] = "ʌ", ['Ɇ'] = "ɇ", ['ɇ'] = "ɇ", ['Ɉ'] = "ɉ", ['ɉ'] = "ɉ", ['Ɋ'] = "ɋ", ['ɋ'] = "ɋ",
        ['Ɍ'] = "ɍ", ['ɍ'] = "ɍ", ['Ɏ'] = "ɏ", ['ɏ'] = "ɏ", ['ɐ'] = "ɐ", ['ɓ'] = "ɓ", ['ɔ'] = "ɔ", ['ɕ'] = "ɕ", ['ɖ'] = "ɖ", ['ɗ'] = "ɗ",
        ['ɘ'] = "ɘ", ['ə'] = "ə", ['ɚ'] = "ɚ", ['ɛ'] = "ɛ", ['ɜ'] = "ɜ", ['ɝ'] = "ɝ", ['ɞ'] = "ɞ", ['ɟ'] = "ɟ", ['ɠ'] = "ɠ", ['ɡ'] = "ɠ", ['ɢ'] = "ɢ",
        ['ɥ'] = "ɥ", ['ɦ'] = "ɥ", ['ɨ'] = "ɨ", ['ɪ'] = "ɪ", ['ɫ'] = "ɫ", ['ɬ'] = "ɫ", ['ɭ'] = "ɫ", ['ɯ'] = "ɯ", ['ɰ'] = "ɯ", ['ɱ'] = "ɯ",
        ['ɲ'] = "ŋ", ['ɳ'] = "ŋ", ['ɴ'] = "ɴ", ['ɵ'] = "ɵ", ['ɶ'] = "ɶ", ['ɼ'] = "ɽ", ['ɽ'] = "ɽ", ['ɾ'] = "ɽ", ['ɿ'] = "ɽ",
        ['ʀ'] = "ʀ", ['ʁ'] = "ʀ", ['ʂ'] = "ʂ", ['ʄ'] = "ʄ", ['ʇ'] = "ʇ", ['ʈ'] = "ʈ", ['ʉ'] = "ʉ", ['ʋ'] = "ʋ", ['ʌ'] = "ʋ", ['ʍ'] = "ʍ",
        ['ʎ'] = "ʎ", ['ʏ'] = "ʏ", ['ʐ'] = "ʐ", ['ʑ'] = "ʑ", ['ʗ'] = "ʗ", ['ʙ'] = "ʙ", ['ʚ'] = "ʚ", ['ʛ'] = "ʛ", ['ʜ'] = "ʜ", ['ʝ'] = "ʝ",
        ['ʞ'] = "ʞ", ['ʟ'] = "ʟ", ['ʠ'] = "ʠ", ['ʣ'] = "ʣ", ['ʥ'] = "ʥ", ['ʦ'] = "ʦ", ['ʨ'] = "ʨ", ['ʪ'] = "ʪ", ['ʫ'] = "ʫ", ['ʮ'] = "ʯ", ['ʯ'] = "ʯ",
        ['ẚ'] = "ẚ", ['ẛ'] = "ẛ", ['ẜ'] = "ẝ", ['ẝ'] = "ẝ", ['ẞ'] = "ß", ['Ỻ'] = "ỻ", ['ỻ'] = "ỻ", ['Ỽ'] = "ỽ", ['Ỿ'] = "ỿ", ['ỿ'] = "ỿ",
        ['ﬀ'] = "ﬀ", ['ﬁ'] = "ﬁ", ['ﬂ'] = "ﬂ", ['ﬃ'] = "ﬃ", ['ﬄ'] = "ﬄ", ['ﬆ'] = "ﬆ",
    };

    //per char fold - null when the char is left as it is
    private static string FoldChar(char c)
    {
        // ASCII comes back as null, meaning unchanged, and so does each half of a surrogate pair,
        // so characters outside the basic plane pass through intact.
        if (c < 0x80 || char.IsSurrogate(c))
        {
            return null;
        }

        // The full width block U+FF01 to U+FF5E lines up with ASCII 0x21 to 0x7E, so subtracting
        // the offset maps full width A (U+FF21) to 'A'; case is kept.
        if (c >= 0xFF01 && c <= 0xFF5E)
        {
            //full width forms map to ASCII - full width grave accent and vertical line excepted
            return c is '｀' or '｜' ? null : ((char)(c - 0xFF01 + 0x0021)).ToString();
        }

        if (FoldMap.TryGetValue(c, out var mapped))
        {
            return mapped;
        }

        //composed latin letters - base letter kept when only combining marks follow it
        if (((c >= 0x00C0 && c <= 0x024F) || (c >= 0x1E00 && c <= 0x1EFF)))
        {
            // Example: 'é' decomposes to 'e' plus an acute mark and folds to 'e', and 'É' folds to
            // 'E' because case is kept. A char with no decomposition, a non-ASCII base letter, or
            // any trailing char that is not a non-spacing mark returns null.
            var nfd = c.ToString().Normalize(NormalizationForm.FormD);

            if (nfd.Length < 2 || nfd[0] >= 0x80)
            {
                return null;
            }

            for (var i = 1; i < nfd.Length; i++)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(nfd[i]) != UnicodeCategory.NonSpacingMark)
                {
                    return null;
                }
            }

            return nfd[0].ToString();
        }

        return null;
    }

    //approximates Lucene folding - returns the input itself when nothing was folded
    public static string FoldLikeLucene(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // The builder is created only at the first char that folds. Text with no hits is therefore
        // returned as the same instance without allocating. A table entry that maps a char to
        // itself still counts as a hit.
        StringBuilder sb = null;

        for (var i = 0; i < text.Length; i++)
        {
            var mapped = FoldChar(text[i]);

            if (mapped == null)
            {
                sb?.Append(text[i]);

                continue;
            }

            // On the first hit the untouched prefix text[0..i) is copied in before the mapped
            // value, and each later char is appended by one of the two branches.
            sb ??= new StringBuilder(text.Length + 8).Append(text, 0, i);
            sb.Append(mapped);
        }

        return sb?.ToString() ?? text;
    }
}
