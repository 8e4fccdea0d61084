/*
 * Manages the engine indices behind one alias, whose name is also the index prefix, resolved once
 * and kept in _indexPrefix. Each generation index is named alias + fixed marker + mapping version
 * + UTC timestamp. CreateIndexAsync builds a generation from the schema builder, and
 * FinishBulkLoadAsync restores refresh and replicas on it. SwapAliasAsync repoints the alias and
 * records the index it left in the state store; RollbackAsync and DeleteOldGenerationsAsync read
 * that record. Whether the alias serves is worked out by GetServingStateAsync and held for 30
 * seconds in a static dictionary, keyed by server URLs, cloud id and alias, that all instances
 * share.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Query;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Search.Elastic.Services.Index;

public partial class IndexManager : IIndexManager
{
    /// <summary>
    /// Caps the suffix length in NormalizeIndexSuffix; the generation part appended by
    /// BuildGenerationIndexName is not counted against it.
    /// </summary>
    private const int AliasMaxLength = 40;
    private const int StoreScopedAliasReservedLength = 1;
    /// <summary>
    /// Sits between the alias and the mapping version in every generation name;
    /// TryParseGenerationName recognizes this alias's generations by the alias followed by this
    /// marker.
    /// </summary>
    private const string IndexGenerationPrefix = "melvevo.elastic.index.";
    /// <summary>
    /// Fourteen digits with one-second resolution, so two generations made in the same second would
    /// share a name; CreateIndexAsync steps forward a second at a time until the name is free.
    /// </summary>
    private const string GenerationTimestampFormat = "yyyyMMddHHmmss";
    private const int RetryBaseDelayMilliseconds = 2000;
    private const int BulkMaxRetryAttempts = 3;
    /// <summary>
    /// The refresh_interval value that turns periodic refresh off; CreateShardOnlyRepairBody sends
    /// it when there is no usable shard limit.
    /// </summary>
    private const string RefreshIntervalDisabled = "-1";
    /// <summary>
    /// Used by GetBulkTimeoutMilliseconds when the configured bulk timeout is zero or negative.
    /// </summary>
    private const int DefaultBulkTimeoutMilliseconds = 30000;
    private const int ShortBulkTimeoutMilliseconds = 10000;
    private const int MaximumBulkRetryAttempts = 3;
    private const string AllocationExplainFilterPath = "current_state,allocate_explanation,unassigned_info.reason,unassigned_info.details,node_allocation_decisions.node_name,node_allocation_decisions.deciders.decision,node_allocation_decisions.deciders.explanation";
    /// <summary>
    /// Upper bound of the shard limit TryGetPrimaryShardLimit accepts from an engine error.
    /// </summary>
    private const int MaxPrimaryShardLimit = 16;
    private static int _processId;
    private readonly ElasticSearchSettings _settings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IElasticStateStore _stateStore;
    private readonly IEngineClient _engine;
    private readonly IIndexSchemaBuilder _indexSchemaBuilder;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly Nop.Services.Logging.ILogger _logger;
    private readonly IRepository<Product> _productRepository;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreService _storeService;
    private readonly ISynonymService _synonymService;
    /// <summary>
    /// Null until first resolved; it serves as both the index prefix and the alias name.
    /// </summary>
    private string? _indexPrefix;
    /// <summary>
    /// Cached after the first lookup, so a store added or reordered later is not seen by this
    /// instance.
    /// </summary>
    private Store? _defaultStore;

    public IndexManager(ElasticSearchSettings settings,
        ZENDATRALogger zendatraLogger,
        IElasticStateStore stateStore,
        IEngineClient engineClient,
        IIndexSchemaBuilder indexSchemaBuilder,
        ILanguageService languageService,
        ILocalizationService localizationService,
        Nop.Services.Logging.ILogger logger,
        IRepository<Product> productRepository,
        IStaticCacheManager staticCacheManager,
        IStoreService storeService,
        ISynonymService synonymService)
    {
        _settings = settings;
        _zendatraLogger = zendatraLogger;
        _stateStore = stateStore;
        _engine = engineClient;
        _indexSchemaBuilder = indexSchemaBuilder;
        _languageService = languageService;
        _localizationService = localizationService;
        _logger = logger;
        _productRepository = productRepository;
        _staticCacheManager = staticCacheManager;
        _storeService = storeService;
        _synonymService = synonymService;
    }

    /// <summary>
    /// Normalizes a raw value into an index-name suffix: lowercase ASCII letters,
    /// digits, <c>-</c>, and <c>_</c> are kept, dots and whitespace become <c>-</c>,
    /// other characters are dropped, runs of <c>-</c> collapse to one, leading and
    /// trailing separators are trimmed, and the result has at most 40 characters.
    /// </summary>
    private static string NormalizeIndexSuffix(string? raw)
    {
        // Null, empty and whitespace give an empty result, which ResolveIndexPrefix reads as "no
        // explicit prefix".
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        var result = new StringBuilder(raw.Length);

        // Lowercasing before filtering lets uppercase ASCII letters survive; characters outside
        // the allowed set are dropped in the loop.
        string inputLowerInvariant = raw.Trim().ToLowerInvariant();
        foreach (char input in inputLowerInvariant)
        {
            char character;
            if (input is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-')
                character = input;
            else if (input == '.' || char.IsWhiteSpace(input))
                character = '-';
            else
                continue;

            // A dash is added only when the result is empty or does not already end in one, so
            // runs collapse; for example, " My.Shop  Store! " becomes "my-shop-store". A dash
            // after an underscore is still kept.
            if (character != '-' || result.Length == 0 || result[^1] != '-')
                result.Append(character);
        }
        // A dash written at the very start survives the loop, so trimming here removes leading and
        // trailing '-' and '_'.
        string normalized = result.ToString().Trim('-', '_');
        // Cutting to 40 characters can leave a separator at the end, hence the second trim; a
        // 45-character value whose 40th character is '-' ends up 39 long.
        if (normalized.Length > AliasMaxLength)
            normalized = normalized[..AliasMaxLength].Trim('-', '_');
        return normalized;
    }

    /// <summary>
    /// Derives the index-name fragment from a store URL: take the host, drop an
    /// optional leading <c>www.</c>, replace dots with dashes, then normalize.
    /// </summary>
    private static string DeriveIndexSuffixFromStoreUrl(string? storeUrl)
    {
        if (string.IsNullOrWhiteSpace(storeUrl))
            return string.Empty;

        var url = storeUrl.Trim();
        if (!url.Contains("://", StringComparison.Ordinal))
            url = "http://" + url;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return string.Empty;

        // IdnHost gives the ASCII (punycode) form of an international host, which can pass the
        // ASCII-only filter; port and path are ignored.
        var host = uri.IdnHost.ToLowerInvariant();
        if (host.StartsWith("www.", StringComparison.Ordinal))
            host = host[4..];

        return NormalizeIndexSuffix(host.Replace('.', '-'));
    }

    /// <summary>
    /// Resolves the index prefix for a store: an explicit
    /// <see cref="ElasticSearchSettings.IndexPrefix"/> wins, otherwise the
    /// store URL's host, otherwise <c>"default"</c>.
    /// </summary>
    private string ResolveIndexPrefix(Store? store)
    {
        // The explicit setting wins even when a store URL exists; the store URL is used only when
        // the setting normalizes to empty.
        var explicitSuffix = NormalizeIndexSuffix(_settings.IndexPrefix);
        if (!string.IsNullOrEmpty(explicitSuffix))
            return explicitSuffix;

        var derived = DeriveIndexSuffixFromStoreUrl(store?.Url);
        if (!string.IsNullOrEmpty(derived))
            return derived;

        return "default";
    }

    /// <summary>
    /// The timestamp is formatted as given, with no conversion, so callers pass UTC;
    /// CreateIndexAsync uses DateTime.UtcNow.
    /// </summary>
    private static string BuildGenerationIndexName(string alias, DateTime timestamp)
        => alias + IndexGenerationPrefix + ElasticDefaults.MappingVersion.ToString(CultureInfo.InvariantCulture) + "." + timestamp.ToString(GenerationTimestampFormat, CultureInfo.InvariantCulture);

    private static bool TryParseGenerationName(string alias, string? indexName, out DateTime createdUtc)
    {
        createdUtc = DateTime.MinValue;
        var aliasPrefix = alias + IndexGenerationPrefix;
        // The alias plus marker must start the name exactly, so generations of other aliases,
        // including ones whose alias merely starts with this one, are rejected.
        if (string.IsNullOrEmpty(indexName) || !indexName.StartsWith(aliasPrefix, StringComparison.Ordinal))
            return false;

        var generation = indexName[aliasPrefix.Length..];
        var separator = generation.IndexOf('.');
        // A separator at position 0 or missing (-1) means an empty or absent version; the version
        // must be digits but is not compared with the current one, so older mapping versions still
        // parse.
        if (separator <= 0 || !generation[..separator].All(char.IsAsciiDigit))
            return false;

        // AssumeUniversal with AdjustToUniversal reads the timestamp as UTC and returns a Utc-kind
        // value, matching how BuildGenerationIndexName wrote it; extra text after the 14 digits
        // makes the parse fail.
        return DateTime.TryParseExact(
            generation[(separator + 1)..],
            GenerationTimestampFormat,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out createdUtc);
    }

    /// <summary>
    /// Names that do not parse get DateTime.MinValue and so follow every real generation; ties,
    /// including all unparsed names, are ordered by name, descending and ordinal.
    /// </summary>
    private static List<string> OrderGenerationsNewestFirst(IEnumerable<string> indexNames, string alias)
        => indexNames
            .Select(name => (Name: name, CreatedUtc: TryParseGenerationName(alias, name, out var createdUtc)
                ? createdUtc
                : DateTime.MinValue))
            .OrderByDescending(item => item.CreatedUtc)
            .ThenByDescending(item => item.Name, StringComparer.Ordinal)
            .Select(item => item.Name)
            .ToList();

    /// <summary>
    /// Allows 1 to 255 characters, no leading '-', '_', '.' or '+', and only lowercase ASCII
    /// letters, digits, '-', '_' and '.'.
    /// </summary>
    private static bool IsValidConcreteIndexName(string indexName)
    {
        if (string.IsNullOrEmpty(indexName) || indexName.Length is <= 0 or > 255)
            return false;
        if (indexName[0] is '-' or '_' or '.' or '+')
            return false;

        return indexName.All(static c =>
            c is >= 'a' and <= 'z'
                or >= '0' and <= '9'
                or '-' or '_' or '.');
    }

    private static string GetComparableHost(string? rawUrl)
    {
        var url = NormalizeSiteUrl(rawUrl);
        var schemeSeparator = url.IndexOf("://", StringComparison.Ordinal);
        if (schemeSeparator >= 0)
            url = url[(schemeSeparator + 3)..];

        if (url.StartsWith("www.", StringComparison.Ordinal))
            url = url[4..];

        return url.TrimEnd('/');
    }

    private static bool SameHost(string? left, string? right)
        => string.Equals(GetComparableHost(left), GetComparableHost(right), StringComparison.Ordinal);

    /// <summary>
    /// The store's default language is used only when it is among the given languages, then the
    /// first language, then 0 for an empty list.
    /// </summary>
    private static int ResolveLanguageId(Store? firstStore, IList<Language> languages)
    {
        if (firstStore != null && languages.Any(language => language.Id == firstStore.DefaultLanguageId))
            return firstStore.DefaultLanguageId;
        return languages.FirstOrDefault()?.Id ?? 0;
    }

    /// <summary>
    /// Takes 1.2 times the configured value and clamps it to 10000–50000 ms: 30000 gives 36000,
    /// 5000 gives 6000 and so 10000, 45000 gives 54000 and so 50000; a negative value counts as 0
    /// and gives 10000.
    /// </summary>
    private static int BoundedBulkRetryTimeoutMs(int configuredTimeoutMs)
    {
        var normalizedTimeoutMs = Math.Max(0, configuredTimeoutMs);
        var scaledTimeoutMs = (long)Math.Ceiling(normalizedTimeoutMs * 1.2);
        return (int)Math.Min(Math.Max(10000L, scaledTimeoutMs), 50000L);
    }

    /// <summary>
    /// Compares BuildFlavor with the literal, ignoring case; null info or a null flavor yields
    /// false.
    /// </summary>
    private static bool IsAmphoraBuild(EngineInfo? info)
        => string.Equals(info?.BuildFlavor, "amphora", StringComparison.OrdinalIgnoreCase);

    private static bool IsBulkConflict(EngineResponse response)
    {
        // A 409 alone is not enough: the body must also contain version_conflict_engine_exception.
        return response.StatusCode == (int)HttpStatusCode.Conflict && (response.Body ?? string.Empty).Contains("version_conflict_engine_exception");
    }

    private static bool IsTransientRequestFailure(EngineResponse response)
    {
        // Transport errors, status 0 (no HTTP answer), 408, 429 and every 5xx count as transient;
        // other 4xx do not.
        return response.IsTransportError
            || response.StatusCode == 0
            || response.StatusCode == (int)HttpStatusCode.RequestTimeout
            || response.StatusCode == (int)HttpStatusCode.TooManyRequests
            || response.StatusCode >= (int)HttpStatusCode.InternalServerError;
    }

    /// <summary>
    /// Reads a primary-shard limit from a rejected request, from the body or else
    /// from the error text. Only limits above 1 and up to 16 are accepted.
    /// </summary>
    private static bool TryGetPrimaryShardLimit(EngineResponse response, out int primaryShardLimit)
    {
        primaryShardLimit = 0;
        // Only 400 responses are examined; the body is tried first, then the error text.
        if (response == null || response.StatusCode != (int)HttpStatusCode.BadRequest)
            return false;

        var match = PrimaryShardLimitPattern.Match(response.Body ?? string.Empty);
        if (!match.Success)
            match = PrimaryShardLimitPattern.Match(response.Error ?? string.Empty);

        // For "number_of_shards] must be <= 8" the limit is 8; limits of 0, 1 or above 16, and
        // values that int.TryParse rejects with NumberStyles.None, return false.
        return match.Success
               && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out primaryShardLimit)
               && primaryShardLimit is > 1 and <= MaxPrimaryShardLimit;
    }

    /// <summary>
    /// Asks for one shard fewer than the limit, so a limit of 8 gives 7 shards, and removes
    /// replicas and refresh_interval so the request no longer sets them. Null means no rewrite: an
    /// empty body, a limit below 2, a non-object root or malformed JSON.
    /// </summary>
    private static string? AbsorbPrimaryShardLimit(string? requestBody, int primaryShardLimit)
    {
        if (string.IsNullOrEmpty(requestBody) || primaryShardLimit < 2)
            return null;

        try
        {
            if (JsonNode.Parse(requestBody) is not JsonObject root)
                return null;

            if (root["settings"] is not JsonObject settings)
            {
                // A body without a settings object gets an empty one, so the shard count can still
                // be set; a settings value that is not an object is replaced.
                settings = [];
                root["settings"] = settings;
            }

            settings.Remove("number_of_shards");
            settings.Remove("number_of_replicas");
            settings.Remove("refresh_interval");
            // The setting is removed before being set, so the key's earlier position and value do
            // not carry over.
            settings["number_of_shards"] = primaryShardLimit - 1;

            return root.ToJsonString(RelaxedJsonOptions);
        }
        catch (JsonException)
        {
            // Malformed request bodies are not repairable by a settings mutation.
            return null;
        }
    }

    private static string CreateShardOnlyRepairBody(int primaryShardLimit)
    {
        var settings = new JsonObject();
        // A limit above 1 gives limit − 1 shards; otherwise the body only switches refresh off.
        if (primaryShardLimit > 1)
            settings["number_of_shards"] = primaryShardLimit - 1;
        else
            settings["refresh_interval"] = RefreshIntervalDisabled;

        return new JsonObject
        {
            ["settings"] = settings
        }.ToJsonString();
    }

    private static bool IsIndexActive(string? value)
    {
        // Only the exact text "True" after trimming counts; "true" or "1" return false.
        return string.Equals(value?.Trim(), "True", StringComparison.Ordinal);
    }

    private int GetBulkTimeoutMilliseconds()
    {
        // A zero or negative setting falls back to 30000 ms.
        var configured = _settings.BulkTimeoutMs > 0
            ? _settings.BulkTimeoutMs
            : DefaultBulkTimeoutMilliseconds;
        // Below 10000 ms the timeout is two thirds, floored at 500 in integer maths (600 gives
        // 500, 9000 gives 6000); otherwise 5000 ms less (30000 gives 25000, 10000 gives 5000).
        if (configured < ShortBulkTimeoutMilliseconds)
            return Math.Max(500, configured * 2 / 3);
        return configured - 5000;
    }

    private static bool IsBulkResponseSuccessful(string? responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
            return false;

        try
        {
            using var document = JsonDocument.Parse(responseBody);
            // Succeeds only when the root is an object whose errors property is literally false; a
            // missing property, true, or a non-boolean all fail.
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("errors", out var errors) &&
                   errors.ValueKind == JsonValueKind.False;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool IsClusterPresent(EngineResponse response)
    {
        if (response == null || string.IsNullOrWhiteSpace(response.Body))
            return false;

        try
        {
            using var document = JsonDocument.Parse(response.Body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return false;

            // A timed-out health answer does not count, whatever its status.
            if (root.TryGetProperty("timed_out", out var timedOut) && timedOut.ValueKind == JsonValueKind.True)
                return false;

            // Green and yellow, in any case, count as present; red, a missing status or a
            // non-string status do not.
            return root.TryGetProperty("status", out var status) &&
                   status.ValueKind == JsonValueKind.String &&
                   (string.Equals(status.GetString(), "green", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(status.GetString(), "yellow", StringComparison.OrdinalIgnoreCase));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds one readable cause from an allocation-explain body, in order: NO decider
    /// explanations, then unassigned_info.details, then allocate_explanation, then a top-level
    /// reason.
    /// </summary>
    private static string? ReadAllocationRejection(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            // Collect the explanations of every decider that said NO, per node.
            var rejections = new List<string>();
            if (root.TryGetProperty("node_allocation_decisions", out var decisions) &&
                decisions.ValueKind == JsonValueKind.Array)
            {
                foreach (var decision in decisions.EnumerateArray())
                {
                    if (decision.ValueKind != JsonValueKind.Object ||
                        !decision.TryGetProperty("deciders", out var deciders) ||
                        deciders.ValueKind != JsonValueKind.Array)
                    {
                        continue;
                    }

                    // The node name prefixes the explanation when it is present.
                    var node = decision.TryGetProperty("node_name", out var nodeName) &&
                               nodeName.ValueKind == JsonValueKind.String
                        ? nodeName.GetString()
                        : null;
                    foreach (var candidate in deciders.EnumerateArray())
                    {
                        if (candidate.ValueKind == JsonValueKind.Object &&
                            candidate.TryGetProperty("decision", out var candidateDecision) &&
                            candidateDecision.ValueKind == JsonValueKind.String &&
                            string.Equals(candidateDecision.GetString(), "NO", StringComparison.OrdinalIgnoreCase) &&
                            candidate.TryGetProperty("explanation", out var explanation) &&
                            explanation.ValueKind == JsonValueKind.String)
                        {
                            var reason = string.IsNullOrEmpty(node)
                                ? explanation.GetString()
                                : $"{node}: {explanation.GetString()}";
                            // An identical node-and-explanation text is kept only once, so many
                            // shards failing on the same decider give one entry.
                            if (!rejections.Contains(reason, StringComparer.Ordinal))
                                rejections.Add(reason);
                        }
                    }
                }
            }

            if (rejections.Any())
                return string.Join("; ", rejections.Take(3));

            // Without a rejecting decider, fall back to the other causes the engine reported.
            if (root.TryGetProperty("unassigned_info", out var unassigned) &&
                unassigned.ValueKind == JsonValueKind.Object &&
                unassigned.TryGetProperty("details", out var details) &&
                details.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(details.GetString()))
            {
                return details.GetString();
            }

            if (root.TryGetProperty("allocate_explanation", out var allocateExplanation) &&
                allocateExplanation.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(allocateExplanation.GetString()))
            {
                return allocateExplanation.GetString();
            }

            if (root.TryGetProperty("reason", out var reasonCode) &&
                reasonCode.ValueKind == JsonValueKind.String)
            {
                // The top-level reason is prefixed, so it can be told apart from a free-text
                // explanation.
                return $"engine reason: {reasonCode.GetString()}";
            }
        }
        catch (JsonException)
        {
            // Not a JSON body; the raw HTTP error is the best evidence available.
        }

        // Null means no usable cause was found, including for empty or non-object bodies.
        return null;
    }

    /// <summary>
    /// State-store key holding the index the alias served before the last swap; rollback and
    /// cleanup both read it.
    /// </summary>
    private const string PreviousIndexKey = "PreviousIndex";
    private static readonly TimeSpan ServingCacheDuration = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Static, so it is shared by every instance in the process; an expired entry stays until it is
    /// recomputed or removed by Invalidate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ServingState> ServingCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Matches an optional ']' after number_of_shards and captures the digits of the limit.
    /// </summary>
    private static readonly Regex PrimaryShardLimitPattern = new(@"number_of_shards\]? must be <= (\d+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly JsonSerializerOptions RelaxedJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// What the alias serves: the index behind it, its metadata, and why it does not serve (null when it does).
    /// </summary>
    private sealed class ServingState
    {
        public DateTime ExpiresUtc { get; set; }
        public string IndexName { get; set; }
        public IndexMeta Meta { get; set; }
        public string Reason { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>
    /// Null becomes empty; the whole URL, path included, is trimmed, stripped of trailing slashes
    /// and lowercased.
    /// </summary>
    private static string NormalizeSiteUrl(string? rawUrl)
        => (rawUrl ?? string.Empty).Trim().TrimEnd('/').ToLowerInvariant();

    /// <summary>
    /// Different cluster settings or aliases get separate cache entries.
    /// </summary>
    private string ServingCacheKey() => $"{_settings.ServerUrls}|{_settings.CloudId}|{GetAliasName()}";

    private async Task<ServingState> GetServingStateAsync(bool refresh, CancellationToken cancellationToken = default)
    {
        var key = ServingCacheKey();
        // refresh true skips the cache but still stores the fresh result below.
        if (!refresh && ServingCache.TryGetValue(key, out var cached) && cached.ExpiresUtc > DateTime.UtcNow)
            return cached;

        var alias = GetAliasName();
        var state = new ServingState { ExpiresUtc = DateTime.UtcNow + ServingCacheDuration };
        // Search-kind lookup; only indices[0], the newest generation when several share the alias,
        // is examined.
        var (indices, response) = await GetAliasIndicesAsync(alias, EngineRequestKind.Search, cancellationToken);
        if (indices == null)
        {
            state.Reason = "engine-error";
            state.Detail = $"Alias '{alias}' could not be read: {SerializeResponse(response)}";
        }
        else if (indices.Count == 0)
        {
            state.Reason = "alias-missing";
            state.Detail = $"Alias '{alias}' does not exist; rebuild the index.";
        }
        else
        {
            state.IndexName = indices[0];
            state.Meta = await GetIndexMetaAsync(state.IndexName, cancellationToken);
            var siteUrl = await GetCurrentSiteUrlAsync();
            // Missing metadata also fails here, since null never equals the version, and is
            // reported as mapping version 0.
            if (state.Meta?.MappingVersion != ElasticDefaults.MappingVersion)
            {
                state.Reason = "mapping-version";
                state.Detail = $"Index '{state.IndexName}' has mapping version {state.Meta?.MappingVersion ?? 0}, the plug-in needs {ElasticDefaults.MappingVersion}; rebuild the index.";
            }
            else if (!SameHost(state.Meta.SiteUrl, siteUrl))
            {
                state.Reason = "site-url";
                state.Detail = $"Index '{state.IndexName}' was built for '{state.Meta.SiteUrl}', not for '{siteUrl}'; rebuild the index.";
            }
        }

        // Failures are cached as well, so a fixed problem can keep reporting for up to 30 seconds
        // unless refresh is used or Invalidate is called.
        ServingCache[key] = state;
        return state;
    }

    public string GetAliasName()
    {
        // The first call blocks on the async resolver; later calls return the stored prefix.
        if (_indexPrefix == null)
            GetIndexPatternAsync().GetAwaiter().GetResult();

        return _indexPrefix;
    }

    /// <summary>
    /// A null Reason is the only serving condition; any of the four reasons means not serving.
    /// </summary>
    public async Task<bool> IsServingAsync() => (await GetServingStateAsync(false)).Reason == null;

    public async Task<IndexMeta> GetServingMetaAsync() => (await GetServingStateAsync(false)).Meta;

    public async Task<string> GetServingIndexNameAsync() => (await GetServingStateAsync(false)).IndexName;

    public async Task<string> GetNotServingReasonAsync() => (await GetServingStateAsync(false)).Reason;

    /// <summary>
    /// Removes only the entry for the current settings and alias.
    /// </summary>
    public void Invalidate() => ServingCache.TryRemove(ServingCacheKey(), out _);

    public async Task<IndexStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var status = new IndexStatus { AliasName = GetAliasName() };
        var info = await _engine.GetInfoAsync(false, cancellationToken);
        status.EngineReachable = info?.Reachable ?? false;
        // With the engine unreachable, the status carries only this message and the alias is not
        // queried.
        if (!status.EngineReachable)
        {
            status.Messages.Add(info?.Message ?? "The engine is not reachable.");
            return status;
        }

        var state = await GetServingStateAsync(true, cancellationToken);
        // True whenever the alias resolves to an index, even when the mapping version or site does
        // not match.
        status.AliasExists = state.IndexName != null;
        status.ServingIndex = state.IndexName;
        status.PreviousIndex = (await _stateStore.GetAsync(PreviousIndexKey))?.Trim();
        status.Meta = state.Meta;
        status.MappingVersionMatches = state.Meta?.MappingVersion == ElasticDefaults.MappingVersion;
        // Without metadata the site is reported as not matching.
        status.SiteMatches = state.Meta != null && SameHost(state.Meta.SiteUrl, await GetCurrentSiteUrlAsync());
        if (status.AliasExists)
            status.DocumentCount = await CountAsync(status.AliasName, cancellationToken);
        if (state.Detail != null)
            status.Messages.Add(state.Detail);

        return status;
    }

    /// <summary>
    /// Creates a new, empty generation index from the schema builder; the alias is not touched.
    /// </summary>
    public async Task<IndexCreateResult> CreateIndexAsync(bool forRebuild, CancellationToken cancellationToken = default)
    {
        var alias = GetAliasName();
        var createdUtc = DateTime.UtcNow;
        var indexName = BuildGenerationIndexName(alias, createdUtc);
        // Only a definite true moves the timestamp on; false or an unknown result uses the name as
        // it stands.
        while (await IndexExistsSafeAsync(indexName, cancellationToken) == true)
        {
            createdUtc = createdUtc.AddSeconds(1);
            indexName = BuildGenerationIndexName(alias, createdUtc);
        }

        if (!IsValidConcreteIndexName(indexName))
            return IndexCreateResult.Failed($"Invalid index name '{indexName}'.");

        var languages = await GetLanguagesAsync();
        var store = await GetDefaultStoreAsync();
        // The stored metadata (normalized site URL, language, creation time) is what
        // GetServingStateAsync later checks against the current store.
        var body = _indexSchemaBuilder.BuildCreateIndexBody(new IndexSchemaContext
        {
            Settings = _settings,
            Languages = languages,
            Synonyms = await _synonymService.GetAllAsync(true),
            MaxResultWindow = _settings.MaxProviderResults,
            ForRebuild = forRebuild,
            Meta = new IndexMeta
            {
                SiteUrl = NormalizeSiteUrl(store?.Url),
                DefaultLanguageId = ResolveLanguageId(store, languages),
                CreatedOnUtc = createdUtc
            }
        });

        var response = await _engine.SendAsync(EngineRequest.Put(indexName, body), cancellationToken);
        // One retry at most, and only after a 400 reporting a shard limit of 2–16 with a body that
        // could be rewritten.
        if (TryGetPrimaryShardLimit(response, out var shardLimit) && AbsorbPrimaryShardLimit(body, shardLimit) is { } repairedBody)
            response = await _engine.SendAsync(EngineRequest.Put(indexName, repairedBody), cancellationToken);

        if (!response.IsSuccess)
        {
            await LogElasticsearchAsync(response, $"Creating index '{indexName}' failed.");
            return IndexCreateResult.Failed(SerializeResponse(response));
        }

        return IndexCreateResult.Created(indexName);
    }

    /// <summary>
    /// Ends a bulk load: restores refresh and replicas, then refreshes so the documents are searchable.
    /// </summary>
    public async Task<bool> FinishBulkLoadAsync(string indexName, CancellationToken cancellationToken = default)
    {
        // Refresh interval and replica count are set to fixed values, not to earlier ones.
        var settings = new JsonObject
        {
            ["index"] = new JsonObject { ["refresh_interval"] = "1s", ["number_of_replicas"] = 1 }
        };
        var response = await _engine.SendAsync(EngineRequest.Put($"{indexName}/_settings", settings.ToJsonString()), cancellationToken);
        // The refresh runs only after the settings update succeeded; the response logged below is
        // whichever step failed.
        if (response.IsSuccess)
            response = await _engine.SendAsync(EngineRequest.Post($"{indexName}/_refresh", null, EngineRequestKind.Admin), cancellationToken);

        if (!response.IsSuccess)
            await LogElasticsearchAsync(response, $"Finishing the bulk load of index '{indexName}' failed.");

        return response.IsSuccess;
    }

    /// <summary>
    /// Points the alias at the given index in one request and remembers the index it served before.
    /// </summary>
    public async Task<bool> SwapAliasAsync(string newIndexName, CancellationToken cancellationToken = default)
    {
        var alias = GetAliasName();
        var (current, response) = await GetAliasIndicesAsync(alias, EngineRequestKind.Admin, cancellationToken);
        if (current != null)
        {
            var actions = new JsonArray();
            // Every other index is removed and the new one added in the same _aliases request;
            // with no current indices only the add is sent.
            foreach (var index in current.Where(index => index != newIndexName))
                actions.Add(new JsonObject { ["remove"] = new JsonObject { ["index"] = index, ["alias"] = alias } });
            actions.Add(new JsonObject { ["add"] = new JsonObject { ["index"] = newIndexName, ["alias"] = alias } });

            var body = new JsonObject { ["actions"] = actions }.ToJsonString();
            response = await _engine.SendAsync(EngineRequest.Post("_aliases", body, EngineRequestKind.Admin), cancellationToken);
        }

        // When the lookup itself failed, its response is the one logged.
        if (current == null || !response.IsSuccess)
        {
            await LogElasticsearchAsync(response, $"Pointing alias '{alias}' at '{newIndexName}' failed.", null);
            return false;
        }

        // Only the first other index, the newest by the lookup's ordering, is recorded; when the
        // alias already pointed only at the new index, the stored value stays as it was.
        var previous = current.FirstOrDefault(index => index != newIndexName);
        if (previous != null)
            await _stateStore.SetAsync(PreviousIndexKey, previous);

        await ClearCacheAsync();
        return true;
    }

    public async Task<bool> RollbackAsync(CancellationToken cancellationToken = default)
    {
        // Swapping back makes the index just served the new PreviousIndex, so a second rollback
        // returns to it.
        var previous = (await _stateStore.GetAsync(PreviousIndexKey))?.Trim();
        if (string.IsNullOrEmpty(previous) || await IndexExistsSafeAsync(previous, cancellationToken) != true)
            return false;

        return await SwapAliasAsync(previous, cancellationToken);
    }

    /// <summary>
    /// Deletes the generations of this alias that neither serve nor are kept for rollback.
    /// </summary>
    public async Task DeleteOldGenerationsAsync(CancellationToken cancellationToken = default)
    {
        var alias = GetAliasName();
        var pattern = await GetIndexPatternAsync(cancellationToken);
        // Lists every index matching prefix*, which can include indices that are not generations
        // of this alias.
        var response = await _engine.SendAsync(EngineRequest.Get($"_cat/indices/{pattern}?format=json&h=index"), cancellationToken);
        var (serving, _) = await GetAliasIndicesAsync(alias, EngineRequestKind.Admin, cancellationToken);
        if (!response.IsSuccess || serving == null)
        {
            await LogElasticsearchAsync(response, $"Listing the generations of '{alias}' failed.", null);
            return;
        }

        var previous = (await _stateStore.GetAsync(PreviousIndexKey))?.Trim();
        using var document = JsonDocument.Parse(response.Body);
        foreach (var row in document.RootElement.EnumerateArray())
        {
            var name = row.TryGetProperty("index", out var index) ? index.GetString() : null;
            // Only names that parse as generations of this alias are candidates, and serving
            // indices and PreviousIndex are kept; a failed delete is logged inside
            // DeleteIndexAsync and the loop goes on.
            if (TryParseGenerationName(alias, name, out _) && !serving.Contains(name) && name != previous)
                await DeleteIndexAsync(name, cancellationToken);
        }
    }

    public async Task<long> CountAsync(string indexOrAlias, CancellationToken cancellationToken = default)
    {
        var response = await _engine.SendAsync(EngineRequest.Get($"{indexOrAlias}/_count"), cancellationToken);
        // A failed request returns 0, the same value as an empty index.
        if (!response.IsSuccess)
            return 0;

        using var document = JsonDocument.Parse(response.Body);
        return document.RootElement.TryGetProperty("count", out var count) && count.TryGetInt64(out var value) ? value : 0;
    }

    /// <summary>
    /// Reads the <c>_meta</c> of the index (or of the index behind the alias) from its mapping.
    /// </summary>
    public async Task<IndexMeta> GetIndexMetaAsync(string indexOrAlias, CancellationToken cancellationToken = default)
    {
        var response = await _engine.SendAsync(EngineRequest.Get($"{indexOrAlias}/_mapping"), cancellationToken);
        if (!response.IsSuccess || string.IsNullOrWhiteSpace(response.Body))
            return null;

        using var document = JsonDocument.Parse(response.Body);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            return null;

        // For an alias the mapping is keyed by concrete index names; the first index with
        // mappings._meta supplies the result.
        foreach (var index in document.RootElement.EnumerateObject())
            if (index.Value.ValueKind == JsonValueKind.Object &&
                index.Value.TryGetProperty("mappings", out var mappings) &&
                mappings.ValueKind == JsonValueKind.Object &&
                mappings.TryGetProperty("_meta", out var meta))
                return IndexSchemaBuilder.ParseMeta(meta);

        return null;
    }
}
