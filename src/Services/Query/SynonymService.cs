using System.Text;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Services.Query;

/// <summary>
/// Domain service for synonym management: CRUD, validation, CSV import/export, and
/// bumping the sync signal whenever the rules change.
/// </summary>
public class SynonymService : ISynonymService
{
    public const int MaxRuleLength = 2000;
    private const string ArrowToken = "=>";
    private const string SignalTag = "synonyms changed";
    private const int MaxCsvLines = 20000;
    private const string DisabledPrefix = "DISABLED|";

    private readonly IElasticStateStore _elasticStateStore;
    private readonly IRepository<ElasticSynonym> _synonymRepository;

    public SynonymService(IElasticStateStore elasticStateStore,
        IRepository<ElasticSynonym> synonymRepository)
    {
        _elasticStateStore = elasticStateStore;
        _synonymRepository = synonymRepository;
    }

    #region Validation & normalization

    /// <summary>
    /// Splits a comma-separated list of tokens, collapsing whitespace inside each token.
    /// Returns null when any token is empty or has no letters/digits.
    /// </summary>
    private static IList<string> SplitValidTokens(string tokens)
    {
        var result = new List<string>();

        foreach (var rawToken in tokens.Split(','))
        {
            var token = string.Join(' ', rawToken.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            if (token.Length == 0 || !token.Any(char.IsLetterOrDigit))
                return null;

            result.Add(token);
        }

        return result;
    }

    private static int CountOccurrences(string value, string sub)
    {
        var count = 0;
        for (var i = value.IndexOf(sub, StringComparison.Ordinal); i >= 0; i = value.IndexOf(sub, i + sub.Length, StringComparison.Ordinal))
        {
            count++;
        }

        return count;
    }

    /// <summary>
    /// Normalizes a validated rule: trims, collapses whitespace inside the tokens,
    /// canonical spacing around the arrow. Expects a rule that passed SplitValidTokens.
    /// </summary>
    private static string NormalizeRule(string rule)
    {
        var value = rule.Trim();
        var arrow = value.IndexOf(ArrowToken, StringComparison.Ordinal);

        if (arrow < 0)
        {
            return string.Join(",", SplitValidTokens(value));
        }

        var left = SplitValidTokens(value[..arrow]);
        var right = SplitValidTokens(value[(arrow + ArrowToken.Length)..]);

        return string.Join(",", left) + ' ' + ArrowToken + ' ' + string.Join(",", right);
    }

    private static string GetRuleKey(int languageId, string normalizedRule)
    {
        return languageId.ToString(System.Globalization.CultureInfo.InvariantCulture) + '|' + (normalizedRule ?? string.Empty).ToLowerInvariant();
    }

    private static string UnquoteIfQuoted(string value)
    {
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
        {
            return value[1..^1].Replace("\"\"", "\"").Trim();
        }

        return value;
    }

    #endregion

    private void Normalize(ElasticSynonym synonym)
    {
        if (synonym is null)
            throw new ArgumentNullException(nameof(synonym));

        var error = Validate(synonym.Rule);
        if (error is not null)
            throw new ArgumentException(error, nameof(synonym));

        synonym.Rule = NormalizeRule(synonym.Rule);

        if (synonym.LanguageId < 0)
            synonym.LanguageId = 0;
    }

    private async Task SignalChangedAsync()
    {
        await _elasticStateStore.SetAsync(ElasticDefaults.StateRebuildRequired,
            $"{SignalTag} {System.DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture)}");
    }

    /// <summary>
    /// Gets all synonym rules ordered by language, display order and id.
    /// </summary>
    /// <param name="enabledOnly">True to return only enabled rules.</param>
    /// <returns>Synonym rules.</returns>
    public async Task<IList<ElasticSynonym>> GetAllAsync(bool enabledOnly)
    {
        var table = _synonymRepository.Table;

        if (enabledOnly)
            table = table.Where(synonym => synonym.Enabled);

        return await table
            .OrderBy(synonym => synonym.LanguageId)
            .ThenBy(synonym => synonym.DisplayOrder)
            .ThenBy(synonym => synonym.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Inserts a synonym rule and signals the change.
    /// </summary>
    /// <param name="synonym">The synonym rule.</param>
    /// <returns>A task.</returns>
    public async Task InsertAsync(ElasticSynonym synonym)
    {
        Normalize(synonym);

        await _synonymRepository.InsertAsync(synonym);
        await SignalChangedAsync();
    }

    /// <summary>
    /// Updates a synonym rule and signals the change.
    /// </summary>
    /// <param name="synonym">The synonym rule.</param>
    /// <returns>A task.</returns>
    public async Task UpdateAsync(ElasticSynonym synonym)
    {
        Normalize(synonym);

        await _synonymRepository.UpdateAsync(synonym);
        await SignalChangedAsync();
    }

    /// <summary>
    /// Deletes a synonym rule and signals the change.
    /// </summary>
    /// <param name="synonym">The synonym rule.</param>
    /// <returns>A task.</returns>
    public async Task DeleteAsync(ElasticSynonym synonym)
    {
        if (synonym is null)
            throw new ArgumentNullException(nameof(synonym));

        await _synonymRepository.DeleteAsync(synonym);
        await SignalChangedAsync();
    }

    /// <summary>
    /// Validates a synonym rule. Returns an error message for invalid input, or null.
    /// </summary>
    /// <param name="rule">The rule text.</param>
    /// <returns>Error message, or null when valid.</returns>
    public string Validate(string rule)
    {
        if (string.IsNullOrWhiteSpace(rule))
            return "Enter a synonym rule.";

        var value = rule.Trim();

        if (value.Length > MaxRuleLength)
            return $"A rule can't be longer than {MaxRuleLength} characters.";

        if (value.StartsWith("#", StringComparison.Ordinal))
            return "A rule can't start with '#' (that's the comment marker).";

        if (value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0)
            return "A rule must be a single line only.";

        if (value.IndexOf('\\') >= 0)
            return "Backslashes aren't allowed anywhere in a synonym rule.";

        var arrowCount = CountOccurrences(value, ArrowToken);
        if (arrowCount > 1)
            return $"Use only one '{ArrowToken}' per rule.";

        if (arrowCount == 1)
        {
            var arrow = value.IndexOf(ArrowToken, StringComparison.Ordinal);
            var left = SplitValidTokens(value[..arrow]);
            var right = SplitValidTokens(value[(arrow + ArrowToken.Length)..]);

            if (left is null || right is null)
                return "Each side of '=>' must be a comma-separated list of valid terms (no empty parts).";
        }
        else
        {
            var tokens = SplitValidTokens(value);
            if (tokens is null)
                return "The rule must be a comma-separated list of valid terms (no empty parts).";

            if (tokens.Count < 2)
                return "Each comma-separated rule must list at least two words.";
        }

        if (NormalizeRule(value).Length > MaxRuleLength)
            return $"A rule can't be longer than {MaxRuleLength} characters.";

        return null;
    }

    /// <summary>
    /// Imports synonym rules from CSV lines of the form [DISABLED|][languageId|]rule, skipping
    /// duplicates (same language + same normalized rule) and invalid rules.
    /// </summary>
    /// <param name="csv">The CSV text.</param>
    /// <returns>The number of rules imported.</returns>
    public async Task<int> ImportCsvAsync(string csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
            return 0;

        var existing = await GetAllAsync(false);

        var existingKeys = new HashSet<string>(existing.Select(synonym => GetRuleKey(synonym.LanguageId, synonym.Rule)), StringComparer.Ordinal);
        var nextOrderByLanguage = existing
            .GroupBy(synonym => synonym.LanguageId)
            .ToDictionary(group => group.Key, group => group.Max(synonym => synonym.DisplayOrder));

        var toInsert = new List<ElasticSynonym>();

        using (var reader = new StringReader(csv))
        {
            string line;
            var lineCount = 0;

            while ((line = reader.ReadLine()) is not null && lineCount++ < MaxCsvLines)
            {
                var value = UnquoteIfQuoted(line.Trim().TrimStart('\uFEFF').Trim());
                if (value.Length == 0 || value.StartsWith("#", StringComparison.Ordinal))
                    continue;

                var enabled = !value.StartsWith(DisabledPrefix, StringComparison.Ordinal);
                if (!enabled)
                    value = value[DisabledPrefix.Length..].Trim();

                var languageId = 0;
                var separator = value.IndexOf('|');
                if (separator > 0 && int.TryParse(value[..separator].Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                {
                    languageId = parsed;
                    value = value[(separator + 1)..].Trim();
                }

                if (Validate(value) is not null)
                    continue;

                var normalized = NormalizeRule(value);
                var key = GetRuleKey(languageId, normalized);

                if (!existingKeys.Add(key))
                    continue;

                nextOrderByLanguage[languageId] = nextOrderByLanguage.TryGetValue(languageId, out var current) ? current + 1 : 1;

                toInsert.Add(new ElasticSynonym
                {
                    LanguageId = languageId,
                    Rule = normalized,
                    Enabled = enabled,
                    DisplayOrder = nextOrderByLanguage[languageId]
                });
            }
        }

        if (toInsert.Count > 0)
        {
            await _synonymRepository.InsertAsync(toInsert);
            await SignalChangedAsync();
        }

        return toInsert.Count;
    }

    /// <summary>
    /// Exports synonym rules as CSV lines of the form [languageId|]rule (and
    /// "DISABLED|" prefix for disabled rules).
    /// </summary>
    /// <returns>CSV text.</returns>
    public async Task<string> ExportCsvAsync()
    {
        var synonyms = await GetAllAsync(false);

        var builder = new StringBuilder();

        foreach (var synonym in synonyms)
        {
            if (!synonym.Enabled)
            {
                builder.Append(DisabledPrefix);
            }

            if (synonym.LanguageId > 0)
            {
                builder.Append(synonym.LanguageId.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('|');
            }

            builder.Append(synonym.Rule).Append(Environment.NewLine);
        }

        return builder.ToString();
    }
}
