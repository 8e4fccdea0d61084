using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Search.Elastic.Services.Index;

namespace MelveVo.Plugin.Search.Elastic.Services.Query;

/// <summary>
/// Turns query text into engine input. Quoted content becomes phrases; the rest of the text is
/// tokenized and classified.
/// </summary>
public static class QueryNormalizer
{
	private const int MaxDisplayLength = 120;
	private const int MaxPhraseCount = 5;

	/// <summary>Longest unit token accepted from the unit list.</summary>
	private const int MaxUnitLength = 20;

	private const int CompactNGramSize = 3;

	private const int MaxCacheEntries = 8;

	private const int MaxUnitTokens = 200;

	private static readonly char[] _quoteChars = new[] { '"', '“', '”', '„', '«', '»' };
	private static readonly TimeSpan _unitRegexTimeout = TimeSpan.FromMilliseconds(100);
	private static readonly ConcurrentDictionary<string, string[]> _unitTokensCache = new(StringComparer.Ordinal);

	/// <summary>
	/// Unit tokens from the comma, semicolon or newline separated list, lowercased, over-long units
	/// dropped, longest first. Cached.
	/// </summary>
	private static string[] GetUnitTokens(string unitTokens)
	{
		if (string.IsNullOrWhiteSpace(unitTokens))
			return Array.Empty<string>();

		if (_unitTokensCache.TryGetValue(unitTokens, out var cached))
			return cached;

		var parsed = unitTokens
			.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
			.Select(unit => unit.Trim().ToLowerInvariant())
			.Where(unit => unit.Length > 0 && unit.Length <= MaxUnitLength)
			.Distinct(StringComparer.Ordinal)
			.OrderByDescending(unit => unit.Length)
			.ThenBy(unit => unit, StringComparer.Ordinal)
			.Take(MaxUnitTokens)
			.ToArray();

		if (_unitTokensCache.Count >= MaxCacheEntries)
			_unitTokensCache.Clear();

		_unitTokensCache[unitTokens] = parsed;

		return parsed;
	}

	private static readonly ConcurrentDictionary<string, Regex> _unitMergePatternCache = new(StringComparer.Ordinal);

	/// <summary>
	/// The pattern depends only on the unit set, so it compiles once per set.
	/// </summary>
	private static Regex GetUnitMergePattern(string unitTokens)
	{
		if (string.IsNullOrWhiteSpace(unitTokens))
			return null;

		if (_unitMergePatternCache.TryGetValue(unitTokens, out var cached))
			return cached;

		Regex compiled = null;
		var source = IndexSchemaBuilder.BuildUnitsPattern(unitTokens);

		if (source != null)
		{
			try { compiled = new Regex(source, RegexOptions.Compiled | RegexOptions.ECMAScript, _unitRegexTimeout); }
			catch (ArgumentException) { compiled = null; }
		}

		if (_unitMergePatternCache.Count >= MaxCacheEntries)
			_unitMergePatternCache.Clear();

		_unitMergePatternCache[unitTokens] = compiled;

		return compiled;
	}

	/// <summary>
	/// Turns whitespace, control and zero-width characters into spaces, drops format characters and
	/// unpaired surrogates, normalizes to FormC and cuts the result to the display length.
	/// </summary>
	public static string Clean(string text)
	{
		if (string.IsNullOrEmpty(text))
			return string.Empty;

		var builder = new StringBuilder(text.Length);

		for (var index = 0; index < text.Length; index++)
		{
			var ch = text[index];

			if (char.IsHighSurrogate(ch))
			{
				if (index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
                {
                    builder.Append(ch).Append(text[index + 1]);
                    index++;
                }
				continue;
			}

			if (char.IsLowSurrogate(ch))
				continue;

			if (char.IsControl(ch) || char.IsWhiteSpace(ch) || ch == '\u200B' || ch == '\u200C')
			{
				builder.Append(' ');

				continue;
			}

			if (char.GetUnicodeCategory(ch) == UnicodeCategory.Format)
				continue;

			builder.Append(ch);
		}

		// Without FormC "é" composed vs decomposed differ.
		var normalized = builder.ToString();

		try { normalized = normalized.Normalize(NormalizationForm.FormC); }
		catch (ArgumentException) { }

		return Truncate(Collapse(normalized), MaxDisplayLength);
	}

	public static NormalizedQuery Normalize(string query)
	{
		var normalized = new NormalizedQuery();

		var display = Clean(query);

		if (display.Length == 0)
			return normalized;

		normalized.Display = display;

		var text = new StringBuilder(display.Length);
		var phrases = new List<string>();
		var index = 0;

		while (index < display.Length)
		{
			var ch = display[index];

			if (!IsQuoteChar(ch))
			{
				text.Append(ch);
				index++;

				continue;
			}

			var isOpen = index == 0 || display[index - 1] == ' ' || display[index - 1] == '(';
			var close = isOpen ? display.IndexOfAny(_quoteChars, index + 1) : -1;

			if (close < 0)
			{
				text.Append(' ');
				index++;

				continue;
			}

			var inner = display.Substring(index + 1, close - index - 1);
			var cleaned = Collapse(inner);

			if (cleaned.Any(char.IsLetterOrDigit) && phrases.Count < MaxPhraseCount &&
				!phrases.Contains(cleaned, StringComparer.OrdinalIgnoreCase))
			{
				phrases.Add(cleaned);
			}

			text.Append(' ').Append(inner).Append(' ');
			index = close + 1;
		}

		normalized.Text = Collapse(text.ToString());
		normalized.Phrases = phrases;
		normalized.Tokens = CodeNormalizer.Tokenize(normalized.Text);
		normalized.Words = normalized.Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
			.Where(word => word.Any(char.IsLetterOrDigit)).ToList();
		normalized.Compact = CodeNormalizer.CompactIdentifier(normalized.Text);
		normalized.GtinForms = CodeNormalizer.GtinForms(normalized.Text);
		normalized.LooksLikeCode = CodeNormalizer.LooksLikeCode(normalized.Text);
		normalized.CompactNGrams = CodeNormalizer.CompactNGrams(normalized.Text, CompactNGramSize, 64);

		return normalized;
	}

	public static string MergeUnits(string text, string unitTokens)
	{
		if (string.IsNullOrEmpty(text))
			return string.Empty;

		var regex = GetUnitMergePattern(unitTokens);

		if (regex == null)
			return text;

		try
		{
			// Lower() must not change length, or the match indices drift off the source.
			var lower = text.ToLowerInvariant();

			if (lower.Length != text.Length)
				return text;

			StringBuilder builder = null;
			var copied = 0;

			for (var match = regex.Match(lower); match.Success; match = match.NextMatch())
			{
				var end = match.Groups[1].Index + match.Groups[1].Length;
				var start = match.Groups[2].Index;

				builder ??= new StringBuilder(text.Length);
				builder.Append(text, copied, end - copied);
				copied = start;
			}

			if (builder == null)
				return text;

			builder.Append(text, copied, text.Length - copied);

			return builder.ToString();
		}
		catch (RegexMatchTimeoutException)
		{
			return text;
		}
	}

	/// <summary>
	/// The query's words outside the quotes, unit-merged.
	/// </summary>
	public static IList<string> GetWords(NormalizedQuery query, string unitTokens)
	{
		if (query == null || query.IsEmpty)
			return new List<string>();

		return MergeUnits(query.Text, unitTokens).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
			.Where(word => word.Any(char.IsLetterOrDigit)).ToList();
	}

	/// <summary>True when the letters-only word is the beginning of a longer known unit.</summary>
	public static bool IsPartialUnit(string word, string unitTokens)
	{
		if (string.IsNullOrEmpty(word) || !word.All(char.IsLetter))
			return false;

		var lower = word.ToLowerInvariant();

		foreach (var token in GetUnitTokens(unitTokens))
		{
			if (token.Length > lower.Length && token.StartsWith(lower, StringComparison.Ordinal))
				return true;
		}

		return false;
	}

	/// <summary>
	/// Splits a word into its number and unit parts, either at a hyphen or at a known unit suffix.
	/// </summary>
	public static bool TrySplitUnitWord(string word, string unitTokens, out string number, out string unit, out bool hyphenated)
	{
		number = null;
		unit = null;
		hyphenated = false;

		var tokens = GetUnitTokens(unitTokens);

		if (string.IsNullOrEmpty(word) || tokens.Length == 0)
			return false;

		// Hyphen form: the letters after it start a known unit.
		var hyphen = word.LastIndexOf('-');

		if (hyphen > 0 && hyphen < word.Length - 1 && char.IsAsciiDigit(word[hyphen - 1]))
		{
			var right = word.Substring(hyphen + 1);
			var lowerRight = right.ToLowerInvariant();

			if (right.All(char.IsLetter) &&
				tokens.Any(token => token.StartsWith(lowerRight, StringComparison.Ordinal)))
			{
				number = word.Substring(0, hyphen);
				unit = right;
				hyphenated = true;

				return true;
			}
		}

		// Unit suffix. Lower() must be length-preserving or the suffix slice would start mid-character.
		var lower = word.ToLowerInvariant();

		if (lower.Length != word.Length)
			return false;

		foreach (var token in tokens)
		{
			if (lower.Length <= token.Length || !lower.EndsWith(token, StringComparison.Ordinal))
				continue;

			if (!char.IsAsciiDigit(lower[lower.Length - token.Length - 1]))
				continue;

			number = word.Substring(0, word.Length - token.Length);
			unit = word.Substring(word.Length - token.Length);

			return true;
		}

		return false;
	}

	/// <summary>
	/// The lowercased display text, cut to the given length.
	/// </summary>
	public static string ToLogForm(NormalizedQuery query, int maxLength)
	{
		if (query == null || query.IsEmpty)
			return string.Empty;

		// Culture-neutral: CurrentCulture's T-I casing folds differently per platform.
		var lower = query.Display.ToLowerInvariant();

		return lower.Length <= maxLength ? lower : lower.Substring(0, maxLength).TrimEnd();
	}

	private static bool IsQuoteChar(char ch) => Array.IndexOf(_quoteChars, ch) >= 0;

	private static string Collapse(string text)
	{
		if (string.IsNullOrEmpty(text))
			return string.Empty;

		return string.Join(" ", text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
	}

	private static string Truncate(string text, int maxLength)
	{
		if (text.Length <= maxLength)
			return text;

		var boundary = text.LastIndexOf(' ', maxLength);

		if (boundary > maxLength / 2)
			return text.Substring(0, boundary).TrimEnd();

		var cut = maxLength;

		if (char.IsHighSurrogate(text[cut - 1]))
			cut--;

		return text.Substring(0, cut).TrimEnd();
	}
}
