/*
 * Runs each stored golden query through the search engine as an admin search and scores the
 * returned product ids against that query's expected ids. RunAsync loads the queries in display
 * order and resolves the guest role once. For each non-empty query it builds a request, turns the
 * engine result into a per-query result, and logs that result when debug output is enabled. The
 * first failed search stops the loop and records a localized error, and in that case no summary
 * metrics are computed. Otherwise ComputeSummary averages precision at 3 and reciprocal rank, and
 * derives the zero-result and code top-1 rates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Query;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using MelveVo.Plugin.Search.Elastic.Services.Sorting;

namespace MelveVo.Plugin.Search.Elastic.Services.Diagnostics;

public class GoldenSetRunner
{
    /// <summary>
    /// This is the page size sent to the engine and also the rank cutoff, so products past the
    /// tenth are never scored.
    /// </summary>
    private const int MaxResultsPerQuery = 10;
    private const int PrecisionWindow = 3;
    private const int RoundingDigits = 4;
    /// <summary>
    /// Expected ids may be separated by any mix of these characters, and the empty tokens that
    /// adjacent separators create are dropped.
    /// </summary>
    private static readonly char[] ExpectedIdsSeparators = [',', ';', '|', ' ', '\t', '\r', '\n'];
    private const string ErrorResourceKey = "Admin.MelveVo.Search.Elastic.Diagnostics.GoldenSet.QueryFailed";
    private const string UnknownErrorResourceKey = "Admin.MelveVo.Search.Elastic.Diagnostics.UnknownError";

    private readonly CatalogSettings _catalogSettings;
    private readonly ElasticSearchSettings _elasticSearchSettings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly ICustomerService _customerService;
    private readonly ILocalizationService _localizationService;
    private readonly ILogger _logger;
    private readonly IRepository<ElasticGoldenQuery> _goldenQueryRepository;
    private readonly ISearchEngineService _searchEngineService;

    public GoldenSetRunner(
        CatalogSettings catalogSettings,
        ElasticSearchSettings settings,
        ZENDATRALogger zendatraLogger,
        ICustomerService customerService,
        ILocalizationService localizationService,
        ILogger logger,
        IRepository<ElasticGoldenQuery> goldenQueryRepository,
        ISearchEngineService searchEngineService)
    {
        _catalogSettings = catalogSettings;
        _elasticSearchSettings = settings;
        _zendatraLogger = zendatraLogger;
        _customerService = customerService;
        _localizationService = localizationService;
        _logger = logger;
        _goldenQueryRepository = goldenQueryRepository;
        _searchEngineService = searchEngineService;
    }

    /// <summary>
    /// Any exception is caught and its message stored in Error, so callers always receive a report
    /// and must check Error rather than catch.
    /// </summary>
    public async Task<GoldenSetReport> RunAsync()
    {
        var report = new GoldenSetReport();
        try
        {
            var queries = await _goldenQueryRepository.Table
                .OrderBy(q => q.DisplayOrder)
                .ThenBy(q => q.Id)
                .ToListAsync();
            // The role list is resolved once and shared by every query's request.
            var fallbackRoleIds = await GetFallbackRoleIdsAsync();

            foreach (var goldenQuery in queries)
            {
                // Null or whitespace-only queries are skipped and do not count toward Queries.
                var query = goldenQuery.Query?.Trim();
                if (string.IsNullOrEmpty(query))
                    continue;

                var result = await _searchEngineService.SearchAsync(
                    BuildSearchRequest(goldenQuery, query, fallbackRoleIds));
                if (result == null || !result.Success)
                {
                    var errorDetail = !string.IsNullOrWhiteSpace(result?.Error)
                        ? result.Error
                        : await _localizationService.GetResourceAsync(UnknownErrorResourceKey);
                    report.Error = string.Format(
                        await _localizationService.GetResourceAsync(ErrorResourceKey),
                        query,
                        errorDetail);
                    // Results already gathered stay in the report, but the non-empty Error makes
                    // the summary step below skip its metrics.
                    break;
                }

                var item = ToResult(goldenQuery, query, result);
                report.Results.Add(item);

                await LogMessageAsync(
                    $"Golden set query '{query}' store={goldenQuery.StoreId} language={goldenQuery.LanguageId} " +
                    $"total={item.TotalCount} stage={result.Stage} actual=[{string.Join(',', item.ActualProductIds)}] " +
                    $"expected=[{string.Join(',', item.ExpectedProductIds)}] firstExpectedRank={item.FirstExpectedRank} code={item.IsCode}");
            }

            // This counts only queries that were searched and scored, not every stored row.
            report.Queries = report.Results.Count;
            if (string.IsNullOrEmpty(report.Error))
                ComputeSummary(report);

            await LogMessageAsync(
                $"Golden set completed queries={report.Queries} precisionAt3={report.PrecisionAt3} mrrAt10={report.MrrAt10} " +
                $"zeroResultRate={report.ZeroResultRate} codeTop1={report.CodeTop1} error={report.Error}");
        }
        catch (Exception ex)
        {
            report.Error = ex.Message;
            await LogErrorAsync("Golden set execution failed.", ex);
        }

        return report;
    }

    /// <summary>
    /// Negative store and language ids are clamped to 0. ACL filtering is bypassed when the catalog
    /// setting says so or when no active guest role was found, since the role list would then be
    /// empty.
    /// </summary>
    private EngineSearchRequest BuildSearchRequest(ElasticGoldenQuery goldenQuery, string query, IList<int> fallbackRoleIds)
    {
        return new EngineSearchRequest
        {
            RequestKind = EngineRequestKind.Admin,
            PageType = ListingPageType.Search,
            Keywords = query,
            StoreId = Math.Max(0, goldenQuery.StoreId),
            LanguageId = Math.Max(0, goldenQuery.LanguageId),
            CustomerRoleIds = fallbackRoleIds.ToList(),
            IgnoreAcl = _catalogSettings.IgnoreAcl || fallbackRoleIds.Count == 0,
            IgnoreStoreLimitations = _catalogSettings.IgnoreStoreLimitations,
            VisibleIndividuallyOnly = true,
            SortId = ZendatraSortIds.Position,
            PageIndex = 0,
            PageSize = MaxResultsPerQuery,
            IncludeFacets = false,
            OutOfStockLast = _elasticSearchSettings.OutOfStockLast,
            UseStoreStats = _elasticSearchSettings.PerStoreStats
        };
    }

    /// <summary>
    /// Returns an empty list when the guest role does not exist or is inactive.
    /// </summary>
    private async Task<IList<int>> GetFallbackRoleIdsAsync()
    {
        var ids = new List<int>();
        var guestRole = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.GuestsRoleName);
        if (guestRole is { Active: true })
            ids.Add(guestRole.Id);
        return ids;
    }

    /// <summary>
    /// Keeps ids in first-seen order and drops tokens that are unparseable, zero or negative, or
    /// repeated. For example, "5; 3,5 x -2" yields [5, 3].
    /// </summary>
    private static IList<int> ParseExpectedProductIds(string value)
    {
        var ids = new List<int>();
        if (string.IsNullOrWhiteSpace(value))
            return ids;

        var tokens = value.Split(ExpectedIdsSeparators, StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in tokens)
        {
            if (int.TryParse(token.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) &&
                id > 0 && !ids.Contains(id))
                ids.Add(id);
        }

        return ids;
    }

    /// <summary>
    /// Divides the hits among the first three actual ids by min(3, expected count), so a query with
    /// fewer than three expected ids can still reach 1. For example, expected [7, 9] and actual [9,
    /// 4, 7] give 2 / 2 = 1. Returns 0 when nothing is expected.
    /// </summary>
    private static decimal PrecisionAtK(IList<int> actual, IList<int> expected)
    {
        if (expected.Count == 0)
            return 0M;

        var hits = actual.Take(PrecisionWindow).Count(id => expected.Contains(id));
        return (decimal)hits / Math.Min(PrecisionWindow, expected.Count);
    }

    /// <summary>
    /// Returns the 1-based position of the first actual id that is expected, looking at no more
    /// than ten positions, or 0 when there is no hit. For example, actual [4, 9] and expected [9]
    /// give 2.
    /// </summary>
    private static int FirstExpectedRank(IList<int> actual, IList<int> expected)
    {
        for (var index = 0; index < actual.Count && index < MaxResultsPerQuery; index++)
        {
            if (expected.Contains(actual[index]))
                return index + 1;
        }

        return 0;
    }

    private static decimal Round(decimal value)
    {
        // Ties round away from zero, so 0.33335 becomes 0.3334.
        return Math.Round(value, RoundingDigits, MidpointRounding.AwayFromZero);
    }

    private static GoldenQueryResult ToResult(ElasticGoldenQuery goldenQuery, string query, EngineSearchResult searchResult)
    {
        var expected = ParseExpectedProductIds(goldenQuery.ExpectedProductIds);
        // A null id list from the engine is treated as an empty result.
        var actual = (searchResult.ProductIds ?? [])
            .Take(MaxResultsPerQuery)
            .ToList();
        return new GoldenQueryResult
        {
            GoldenQueryId = goldenQuery.Id,
            Query = query,
            ExpectedProductIds = expected,
            ActualProductIds = actual,
            FirstExpectedRank = FirstExpectedRank(actual, expected),
            PrecisionAt3 = Round(PrecisionAtK(actual, expected)),
            TotalCount = searchResult.TotalCount,
            IsCode = CodeNormalizer.LooksLikeCode(query)
        };
    }

    /// <summary>
    /// Leaves every metric at its default when there are no results. Each average works on
    /// unrounded per-query values and is rounded only once at the end.
    /// </summary>
    private static void ComputeSummary(GoldenSetReport report)
    {
        var results = report.Results;
        if (results.Count == 0)
            return;

        // Queries without expected ids are left out of precision, MRR and code top-1, but they
        // still count toward the zero-result rate.
        var withExpected = results.Where(r => r.ExpectedProductIds.Count > 0).ToList();
        if (withExpected.Any())
        {
            report.PrecisionAt3 = Round(withExpected.Average(r => PrecisionAtK(r.ActualProductIds, r.ExpectedProductIds)));
            // A query with no hit contributes 0. For example, ranks 1, 2 and 0 give (1 + 0.5 + 0)
            // / 3 = 0.5.
            report.MrrAt10 = Round(withExpected.Average(r => r.FirstExpectedRank > 0 ? 1M / r.FirstExpectedRank : 0M));
        }

        // This uses the engine's TotalCount, not the length of the ten-item actual list.
        report.ZeroResultRate = Round(results.Count(r => r.TotalCount == 0) / (decimal)results.Count);

        var codeQueries = withExpected.Where(r => r.IsCode).ToList();
        if (codeQueries.Any())
        {
            // A code query counts as a hit only when its very first returned id is one of its
            // expected ids.
            var top1Hits = codeQueries.Count(r => r.ActualProductIds.Count > 0 && r.ExpectedProductIds.Contains(r.ActualProductIds[0]));
            report.CodeTop1 = Round(top1Hits / (decimal)codeQueries.Count);
        }
    }

    /// <summary>
    /// Logs the specified message
    /// </summary>
    /// <param name="message">message</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    private async Task LogMessageAsync(string message)
    {
        // Progress messages are written only when showDebugInfo is enabled, so normal runs produce
        // no per-query log lines.
        if (_elasticSearchSettings.showDebugInfo)
           await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Logs the specified message
    /// </summary>
    /// <param name="message">message</param>
    /// <param name="exception">exception</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    private async Task LogErrorAsync(string message, Exception exception)
    {
        try
        {
            // The entry is prefixed with the plugin's system name, and the exception itself is
            // passed along with its message.
            await _logger.ErrorAsync($"{PluginLog.SystemName}: {message}{exception.Message}", exception);
        }
        catch
        {
            // diagnostics are optional; logging must not hide the primary UI message
        }
    }
}
