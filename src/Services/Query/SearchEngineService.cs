/*
 * Runs catalog searches against an Elasticsearch alias and turns the responses into listing
 * results, provider id lists, exact-code matches or request previews. A listing search loads the
 * served index metadata and builds a plan from it: normalized keywords, resolved language, paging
 * window and facet clauses. It then sends one strict or plain query. A keyword search that finds
 * nothing goes on to one _msearch request carrying the prefix, fuzzy and relaxed variants plus the
 * did-you-mean query, unless the zero is caused only by narrowing filters. The last served
 * metadata is cached in a static field so previews can be built without an engine call. Warnings
 * to the system logger are throttled per operation label across all instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Listing;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using MelveVo.Plugin.Search.Elastic.Services.Sorting;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Search.Elastic.Services.Query
{
    /// <summary>
    /// Executes listing searches against Elasticsearch using a fallback chain for display and a
    /// single aggregated query for facet counts.
    /// </summary>
    public class SearchEngineService : ISearchEngineService
    {
        #region Fields

        /// <summary>
        /// Shared by every instance. GetServingMetaAsync overwrites it whenever the served metadata
        /// is non-null, and BuildRequestJson reads it without contacting the engine. Until the
        /// first search succeeds it is null, and BuildPlan then falls back to the default result
        /// window and the requested language.
        /// </summary>
        private static volatile IndexMeta _indexMeta;
        private readonly ElasticSearchSettings _elasticSearchSettings;
        private readonly ZENDATRALogger _zendatraLogger;
        private readonly IEngineClient _engineClient;
        private readonly IIndexManager _indexManager;
        private readonly ILogger _logger;
        private readonly IRepository<SpecificationAttributeOption> _specificationAttributeOptionRepository;
        /// <summary>
        /// Receives the normalized keywords of listing searches that ended with no results, when
        /// that logging is enabled.
        /// </summary>
        private readonly IZeroResultLog _zeroResultLog;

        #endregion

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="SearchEngineService"/> class.
        /// </summary>
        /// <param name="elasticSearchSettings">Initial Elasticsearch settings</param>
        /// <param name="zendatraLogger">Client-side file logger</param>
        /// <param name="engineClient">Engine transport client</param>
        /// <param name="indexManager">Index resolution service</param>
        /// <param name="logger">nopCommerce system logger</param>
        public SearchEngineService(
            ElasticSearchSettings elasticSearchSettings,
            ZENDATRALogger zendatraLogger,
            IEngineClient engineClient,
            IIndexManager indexManager,
            ILogger logger,
            IRepository<SpecificationAttributeOption> specificationAttributeOptionRepository,
            IZeroResultLog zeroResultLog)
        {
            _elasticSearchSettings = elasticSearchSettings;
            _zendatraLogger = zendatraLogger;
            _engineClient = engineClient;
            _indexManager = indexManager;
            _logger = logger;
            _specificationAttributeOptionRepository = specificationAttributeOptionRepository;
            _zeroResultLog = zeroResultLog;
        }

        #endregion

        #region Constants

        /// <summary>
        /// Content type of _msearch bodies, which are newline-delimited JSON rather than a single
        /// document.
        /// </summary>
        private const string NdJsonMediaType = "application/x-ndjson";
        /// <summary>
        /// Passed to QueryNormalizer.ToLogForm to bound the keyword text stored for a zero-result
        /// search.
        /// </summary>
        private const int MaxZeroResultKeywordLength = 400;
        /// <summary>
        /// Caps the request text written to the debug log. Truncate appends "..." after the cut, so
        /// a logged body can be three characters longer than this.
        /// </summary>
        private const int BodyLogLimit = 20000;
        /// <summary>
        /// Two failures of the same operation within this span produce only one system-log warning.
        /// The debug log still gets every one.
        /// </summary>
        private static readonly TimeSpan ErrorLogSuppressionWindow = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Static, so the throttle is shared by all instances. Keys are the operation labels passed
        /// to LogErrorOnceAsync, compared ordinally; values are the time of the last warning
        /// written for that label.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> RecentErrorUtcByOperation =
            new ConcurrentDictionary<string, DateTime>(StringComparer.Ordinal);
        private static readonly JsonSerializerOptions CompactJsonOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        /// <summary>
        /// Used only for the human-readable previews and error objects returned by
        /// BuildRequestJson.
        /// </summary>
        private static readonly JsonSerializerOptions IndentedJsonOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            WriteIndented = true
        };

        #endregion

        #region Search

        /// <inheritdoc />
        public async Task<EngineSearchResult> SearchAsync(EngineSearchRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            // A null request yields a failed result rather than an exception, so callers always
            // get a result object.
            if (request == null)
            {
                return Fail("Search request is null.");
            }

            try
            {
                // Raw price sorting turns off the did-you-mean suggestion (allowSuggestion below)
                // and zero-result logging. ResolveTrackTotalHits also limits it to tracking a
                // single hit.
                bool rawPriceSort = request.RawPriceSort;

                // Empty-result diagnostics only accompany the real listing queries. Autocomplete
                // fires while the customer is typing and the admin search previews products, so
                // logging those would bury the keywords that actually failed.
                bool logZeroResults = !request.Autocomplete
                    && !rawPriceSort
                    && request.RequestKind != EngineRequestKind.Admin
                    && _elasticSearchSettings.LogZeroResults;

                // Cancellation and transport failures surface either as exceptions caught below or
                // as a failed result from ExecuteSearchAsync.
                EngineSearchResult result = await ExecuteSearchAsync(request, !rawPriceSort, logZeroResults, cancellationToken);

                // Runs for failed results as well, so the error and the stage reached appear next
                // to the request parameters.
                if (_elasticSearchSettings.showDebugInfo)
                {
                    await _zendatraLogger.LogMessageAsync("SearchAsync pageType=" + ((int)request.PageType).ToString()
                        + " keywords='" + (request.Keywords ?? string.Empty) + "'"
                        + " sortId=" + request.SortId.ToString()
                        + " page=" + request.PageIndex.ToString() + "/" + request.PageSize.ToString()
                        + " success=" + result.Success.ToString()
                        + " stage=" + DescribeStage(result.Stage)
                        + " total=" + result.TotalCount.ToString()
                        + " returned=" + result.ProductIds.Count.ToString()
                        + (string.IsNullOrEmpty(result.Suggestion) ? string.Empty : " suggestion=" + result.Suggestion)
                        + (string.IsNullOrEmpty(result.Error) ? string.Empty : " error=" + result.Error));
                }

                return result;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // A cancelled search is the customer abandoning the page (typeahead debounce,
                // navigation), not an engine defect, so it is returned as a quiet failure.
                return Fail("The search was cancelled.");
            }
            catch (Exception ex)
            {
                // Autocomplete failures get their own label, so each label has its own one-minute
                // window: a burst of typeahead errors does not hide the first listing error.
                await LogErrorOnceAsync(request.Autocomplete ? "SearchAsync (Autocomplete)" : "SearchAsync", ex.Message, ex);
                // The exception message becomes the result's Error text.
                return Fail(ex.Message);
            }
        }
        #endregion

        #region Multi-product search

        /// <summary>
        /// Runs one listing query with the same relevance contract as public listing search and
        /// returns the matching product ids, without building facets.
        /// </summary>
        /// <param name="keywords">Raw search keywords</param>
        /// <param name="languageId">Requested language id</param>
        /// <param name="storeId">Store context; zero ignores store limits</param>
        /// <param name="customerRoleIds">Customer role ids; null ignores ACL</param>
        /// <param name="maxResults">Maximum normalized provider ids to return</param>
        /// <param name="cancellationToken">Cancellation token for the engine call</param>
        public async Task<IList<int>> SearchProviderIdsAsync(string keywords, int languageId, int storeId,
            IList<int> customerRoleIds, int maxResults, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Blank keywords give an empty list, meaning "no matches". Null is kept for engine
            // failures and cancellation, so callers can tell the two apart.
            if (string.IsNullOrWhiteSpace(keywords))
            {
                return new List<int>();
            }

            try
            {
                // Null role ids mean ACL is ignored; an empty list is still passed so the request
                // never carries null. PageSize is at least 1, so maxResults of 0 or less still
                // asks for one id, and BuildPlan caps it again at the index result window.
                var request = new EngineSearchRequest
                {
                    PageType = ListingPageType.Search,
                    Keywords = keywords,
                    StoreId = storeId,
                    LanguageId = languageId,
                    CustomerRoleIds = customerRoleIds ?? new List<int>(),
                    IgnoreAcl = customerRoleIds == null,
                    VisibleIndividuallyOnly = true,
                    SortId = ZendatraSortIds.Position,
                    PageIndex = 0,
                    PageSize = Math.Max(1, maxResults)
                };

                // Goes through the same strict-then-fallback chain as a listing search, but with
                // no did-you-mean and no zero-result logging. RequestKind is left unset, so
                // ResolveRequestKind sends it as a Search.
                EngineSearchResult result = await ExecuteSearchAsync(request, false, false, cancellationToken);
                // A successful search with no hits returns its empty id list, not null.
                return result.Success ? result.ProductIds : null;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // A cancelled lookup returns null, like a failed one.
                return null;
            }
            catch (Exception ex)
            {
                await LogErrorOnceAsync("SearchProviderIdsAsync", ex.Message, ex);
                return null;
            }
        }

        #endregion

        #region Direct code search

        /// <inheritdoc />
        public async Task<int?> FindExactCodeProductIdAsync(string keywords, int storeId, IList<int> customerRoleIds,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                // Any failure here, including in normalization, ends in the catch below as null
                // rather than an exception.
                NormalizedQuery query = QueryNormalizer.Normalize(keywords);

                // A direct open needs one explicit identifier: either the cleaned whole query
                // matches the code field exactly, or a long numeric token matches the GTIN fields.
                if (query.IsEmpty || (!query.LooksLikeCode && query.GtinForms.Count == 0))
                {
                    return null;
                }

                JsonArray should = new JsonArray();

                // The compact form is matched exactly against the codes field only when it has at
                // least two characters. A code-like query with a shorter compact form and no GTIN
                // forms therefore ends at the next check.
                if (query.Compact.Length >= 2)
                {
                    should.Add(QueryDsl.Terms(IndexFields.Codes, new[] { query.Compact }));
                }
                if (query.GtinForms.Count > 0)
                {
                    should.Add(QueryDsl.Terms(IndexFields.Gtin, query.GtinForms));
                }

                // Reached when neither identifier form qualified, so no clause could be built.
                if (should.Count == 0)
                {
                    return null;
                }

                // Metadata is only needed to confirm an index is being served; the call also
                // refreshes the cached copy used by previews.
                IndexMeta meta = await GetServingMetaAsync();
                if (meta == null)
                {
                    return null;
                }

                // Store limits are always applied here. ACL is skipped only when no role ids are
                // supplied.
                JsonArray filters = FilterBuilder.BuildVisibilityFilters(
                    storeId,
                    customerRoleIds,
                    visibleIndividuallyOnly: true,
                    ignoreStoreLimitations: false,
                    ignoreAcl: customerRoleIds == null);

                // Two hits are enough to tell a unique match from an ambiguous one. The exact
                // total is tracked, and no source is fetched because only ids are used.
                JsonObject body = new JsonObject
                {
                    ["query"] = QueryDsl.Bool(filters, null, should, null, 1),
                    ["size"] = 2,
                    ["track_total_hits"] = true,
                    ["_source"] = false
                };

                // Sent as a plain Search request without facet parsing, so it never escalates to
                // fallback variants.
                ParsedSearchResponse response = await SendSearchAsync(body, EngineRequestKind.Search, false,
                    "direct-code search", cancellationToken);

                if (!response.Success)
                {
                    return null;
                }

                // Only a single unambiguous hit opens a product. For example, a GTIN shared by two
                // visible products gives Total 2, so the result is null and the caller falls back
                // to a normal search.
                return response.Total == 1 && response.ProductIds.Count == 1
                    ? response.ProductIds[0]
                    : null;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return null;
            }
            catch (Exception ex)
            {
                await LogErrorOnceAsync("direct-code search", ex.Message, ex);
                return null;
            }
        }
        #endregion

        #region Request construction

        /// <inheritdoc />
        public string BuildRequestJson(EngineSearchRequest request, SearchStage stage)
        {
            if (request == null)
            {
                return string.Empty;
            }

            try
            {
                // Uses the cached metadata, which may be stale or null. The preview can then
                // differ from a live search in result window and language.
                SearchPlan plan = BuildPlan(request, _indexMeta);

                // Mirrors ExecuteSearchAsync: autocomplete and token-less requests report no
                // stage, and a keyword request with no stage is shown as the strict query a live
                // search sends first.
                if (request.Autocomplete || !plan.HasTokens)
                {
                    stage = SearchStage.None;
                }
                else if (stage == SearchStage.None)
                {
                    stage = SearchStage.Strict;
                }

                JsonObject body = ConstructBody(plan, stage);
                // ConstructBody returns null when a stage builder cannot produce a query for these
                // keywords; the preview is then an empty string.
                return body == null ? string.Empty : body.ToJsonString(IndentedJsonOptions);
            }
            catch (Exception ex)
            {
                // Errors come back as a small JSON object rather than an exception, so a preview
                // page can show them.
                return new JsonObject { ["error"] = ex.Message }.ToJsonString(IndentedJsonOptions);
            }
        }
        #endregion

        #region Plan and construction

        /// <summary>
        /// Holds a request resolved against the serving index: the normalized keywords, the index's
        /// languages with their fallback, and whether the request asked for facet counts. Built once
        /// per search and shared by every query variant so all of them rank against the same index.
        /// </summary>
        private class SearchPlan
        {
            public EngineSearchRequest Request { get; set; }
            public NormalizedQuery Query { get; set; }
            public int LanguageId { get; set; }
            /// <summary>
            /// Unit tokens that both the relevance options and the autocomplete builder receive.
            /// </summary>
            public string UnitTokens { get; set; }
            /// <summary>
            /// Upper bound on from + size, taken from the index or the default. Totals are also
            /// capped to it.
            /// </summary>
            public int MaxResultWindow { get; set; }
            /// <summary>
            /// True when the requested offset is at or beyond the result window. No query is sent
            /// for such a page.
            /// </summary>
            public bool DeepPage { get; set; }
            public int From { get; set; }
            public int Size { get; set; }
            /// <summary>
            /// True when the customer typed something but normalization left no tokens, so the
            /// search ends without an engine call.
            /// </summary>
            public bool KeywordsNormalizedAway { get; set; }
            public int SortId { get; set; }
            /// <summary>
            /// Decided by SortBuilder from the sort id and whether there are tokens. Only then is
            /// the business boost wrapped around keyword queries.
            /// </summary>
            public bool UseRelevance { get; set; }
            public RelevanceOptions Relevance { get; set; }
            public IList<FacetClause> FacetClauses { get; set; } = new List<FacetClause>();
            /// <summary>
            /// Option ids of whole specification attributes, one list per spec-group clause. It
            /// stays null unless facets are requested and a spec-group clause exists, and also when
            /// resolution fails.
            /// </summary>
            public IList<IList<int>> FacetGroupsForPostFilter { get; set; }
            public bool IncludeFacets { get; set; }

            public bool HasTokens
            {
                get { return Query != null && !Query.IsEmpty; }
            }

            /// <summary>
            /// Facet selections move to post_filter only when counts are requested, so the
            /// aggregations still see the options the selection excludes. Otherwise they are
            /// applied as ordinary filters.
            /// </summary>
            public bool AddPostFilter
            {
                get { return IncludeFacets && FacetClauses.Count > 0; }
            }
        }

        /// <summary>
        /// Loads the metadata of the served index and keeps it for request previews; returns null
        /// when no index is being served.
        /// </summary>
        private async Task<IndexMeta> GetServingMetaAsync()
        {
            IndexMeta meta = await _indexManager.GetServingMetaAsync();
            // A null answer leaves the previously cached metadata in place for previews.
            if (meta != null)
            {
                _indexMeta = meta;
            }

            return meta;
        }

        private SearchPlan BuildPlan(EngineSearchRequest request, IndexMeta meta)
        {
            int maxWindow = meta != null && meta.MaxResultWindow > 0 ? meta.MaxResultWindow : ElasticDefaults.DefaultMaxResultWindow;
            int size = Math.Max(1, request.PageSize);
            // Computed in long so large page numbers cannot overflow int; for example, page
            // 1,000,000 of size 5,000 is 5e9.
            long offset = (long)Math.Max(0, request.PageIndex) * size;
            NormalizedQuery query = QueryNormalizer.Normalize(request.Keywords);
            int sortId = SortBuilder.NormalizeSortId(request.SortId);
            int languageId = ResolveLanguageId(request.LanguageId, meta);

            // Unit tokens recorded with the index take precedence over the current settings.
            DescriptionSearchMode descriptionMode = (DescriptionSearchMode)_elasticSearchSettings.DescriptionSearchModeId;
            string unitTokens = meta?.UnitTokens ?? _elasticSearchSettings.UnitTokens;

            // Worked example with a window of 10000 and PageSize 24. Page 416 gives offset 9984,
            // From 9984 and Size min(24, 16) = 16. Page 417 gives offset 10008, which is at least
            // the window, so DeepPage is set, From is 10000 and Size is 0. The description mode
            // decides recall: Always searches descriptions, WhenRequested follows the request
            // flag, and Never also stops the short description from being scored.
            return new SearchPlan
            {
                Request = request,
                Query = query,
                LanguageId = languageId,
                UnitTokens = unitTokens,
                MaxResultWindow = maxWindow,
                DeepPage = offset >= maxWindow,
                From = (int)Math.Min(offset, maxWindow),
                Size = offset >= maxWindow ? 0 : (int)Math.Min(size, maxWindow - offset),
                KeywordsNormalizedAway = !string.IsNullOrWhiteSpace(request.Keywords) && query.IsEmpty,
                SortId = sortId,
                UseRelevance = SortBuilder.IsRelevance(sortId, !query.IsEmpty),
                Relevance = new RelevanceOptions
                {
                    LanguageId = languageId,
                    SearchDescriptions = descriptionMode == DescriptionSearchMode.Always
                        || (descriptionMode == DescriptionSearchMode.WhenRequested && request.SearchDescriptions),
                    ScoreShortDescription = descriptionMode != DescriptionSearchMode.Never,
                    Settings = _elasticSearchSettings,
                    UnitTokens = unitTokens
                },
                FacetClauses = FilterBuilder.BuildFacetClauses(request.Facets),
                IncludeFacets = request.IncludeFacets
            };
        }

        /// <summary>
        /// Maps the storefront language to the index language, falling back to the index default
        /// when the index has no analyzer for the storefront language.
        /// </summary>
        private static int ResolveLanguageId(int requestedLanguageId, IndexMeta meta)
        {
            // With no metadata there is nothing to map against, so the requested language is used
            // as is.
            if (meta == null)
            {
                return requestedLanguageId;
            }

            if (meta.LanguageIds != null && meta.LanguageIds.Contains(requestedLanguageId))
            {
                return requestedLanguageId;
            }

            // For example, an index with languages {1, 2} and default 1 maps a request for
            // language 3 to 1. If the default is 0, language 3 is kept.
            return meta.DefaultLanguageId > 0 ? meta.DefaultLanguageId : requestedLanguageId;
        }

        /// <summary>
        /// Builds the constant filter set shared by every variant: base catalog filters plus the
        /// facet clauses when they are not being applied as a post-filter instead.
        /// </summary>
        private JsonArray BuildFilters(SearchPlan plan)
        {
            // Built fresh on each call, so every variant body gets its own filter array.
            JsonArray filters = FilterBuilder.BuildBaseFilters(plan.Request);

            // With a post-filter the facet clauses are left out of the main query, so aggregations
            // and the base count cover the unfaceted matches.
            if (!plan.AddPostFilter)
            {
                foreach (FacetClause clause in plan.FacetClauses)
                {
                    // Cloned because a JsonNode can belong to only one parent, and the same
                    // clauses are reused for every variant body and the post-filter.
                    filters.Add(clause.Clause.DeepClone());
                }
            }

            return filters;
        }

        private JsonObject ConstructBody(SearchPlan plan, SearchStage stage)
        {
            EngineSearchRequest request = plan.Request;
            JsonArray filters = BuildFilters(plan);

            JsonObject query;
            JsonArray sort;

            // Autocomplete ignores the stage and always sorts by relevance with the business
            // boost.
            if (request.Autocomplete)
            {
                query = RelevanceBuilder.WrapBusinessBoost(
                    AutocompleteBuilder.BuildQuery(plan.Query, plan.LanguageId, filters, plan.UnitTokens),
                    _elasticSearchSettings);
                sort = SortBuilder.BuildRelevance();
            }
            else if (!plan.HasTokens)
            {
                // Without tokens there is nothing to rank, so the query is just the filter set and
                // the chosen sort decides order.
                query = QueryDsl.Bool(filters);
                sort = SortBuilder.Build(request, plan.SortId, false, plan.LanguageId);
            }
            else
            {
                // Stages None and Strict both fall to the strict builder.
                switch (stage)
                {
                    case SearchStage.Fuzzy:
                        query = RelevanceBuilder.BuildFuzzy(plan.Query, plan.Relevance, filters);
                        break;
                    case SearchStage.Relaxed:
                        query = RelevanceBuilder.BuildRelaxed(plan.Query, plan.Relevance, filters);
                        break;
                    case SearchStage.Prefix:
                        query = RelevanceBuilder.BuildPrefix(plan.Query, plan.Relevance, filters);
                        break;
                    default:
                        query = RelevanceBuilder.BuildStrict(plan.Query, plan.Relevance, filters);
                        break;
                }

                if (query == null)
                {
                    // Callers treat a null body as an unusable variant: fallback stages skip it
                    // and previews return an empty string.
                    return null;
                }
                if (plan.UseRelevance)
                {
                    // The business boost is applied only when the listing is ordered by relevance;
                    // explicit sorts leave scores untouched.
                    query = RelevanceBuilder.WrapBusinessBoost(query, _elasticSearchSettings);
                }

                sort = SortBuilder.Build(request, plan.SortId, true, plan.LanguageId);
            }

            JsonObject body = new JsonObject
            {
                ["query"] = query,
                ["sort"] = sort,
                ["from"] = plan.From,
                ["size"] = plan.Size,
                ["track_total_hits"] = ResolveTrackTotalHits(plan),
                ["_source"] = false
            };

            // The post_filter narrows the returned hits after aggregation, so facet counts are
            // computed from the unfiltered base.
            if (plan.AddPostFilter)
            {
                body["post_filter"] = FilterBuilder.BuildPostFilter(plan.FacetClauses);
            }
            if (plan.IncludeFacets)
            {
                // FacetGroupsForPostFilter is passed through as resolved, including null when no
                // spec groups were resolved.
                body["aggs"] = FacetAggregationBuilder.Build(request, plan.FacetClauses,
                    plan.FacetGroupsForPostFilter, _elasticSearchSettings.MaxFacetValues);
            }

            return body;
        }

        /// <summary>
        /// Resolves how many hits the listing query tracks: one for raw price sorting, a small
        /// window for autocomplete, and the index's result window otherwise.
        /// </summary>
        private static int ResolveTrackTotalHits(SearchPlan plan)
        {
            // Raw price sorting only needs the hits, not a total count.
            if (plan.Request.RawPriceSort)
            {
                return 1;
            }

            // Autocomplete only needs to know whether there is more than about two pages.
            if (plan.Request.Autocomplete)
            {
                // Two pages plus one is enough to tell whether more than two pages exist. For
                // example, PageSize 10 tracks 21 hits, capped by the result window.
                return (int)Math.Min(2L * Math.Max(1, plan.Request.PageSize) + 1L, plan.MaxResultWindow);
            }

            return plan.MaxResultWindow;
        }

        private static JsonObject ConstructSuggestionBody(SearchPlan plan)
        {
            EngineSearchRequest request = plan.Request;
            // Only visibility filters are used, not the category or facet filters, so a suggestion
            // can come from anything the customer may see.
            JsonArray filters = FilterBuilder.BuildVisibilityFilters(request.StoreId, request.CustomerRoleIds,
                request.VisibleIndividuallyOnly, request.IgnoreStoreLimitations, request.IgnoreAcl,
                DateTime.UtcNow);

            // No hits and no total are needed; only the suggest section of the response is read.
            return new JsonObject
            {
                ["size"] = 0,
                ["track_total_hits"] = false,
                ["_source"] = false,
                ["suggest"] = RelevanceBuilder.BuildSuggest(plan.Query, plan.LanguageId, filters, DateTime.UtcNow)
            };
        }
        #endregion

        #region Stage execution

        /// <summary>
        /// Runs a cheap one-hit strict query without the narrowing filters to tell whether the
        /// keywords match anything at all. Only consulted when a narrowed query returned zero.
        /// </summary>
        private async Task<bool> CatalogHasDocumentsAsync(SearchPlan plan, EngineRequestKind kind, CancellationToken cancellationToken)
        {
            // The second argument leaves the narrowing filters out of the base filters, so the
            // probe tests the keywords against the whole visible catalog.
            JsonObject probe = RelevanceBuilder.BuildStrict(plan.Query, plan.Relevance, FilterBuilder.BuildBaseFilters(plan.Request, false));
            // Constant score and a one-hit total make this the cheapest query that still answers
            // "any match".
            JsonObject body = new JsonObject
            {
                ["query"] = QueryDsl.ConstantScore(probe, 1),
                ["size"] = 0,
                ["track_total_hits"] = 1,
                ["_source"] = false
            };

            ParsedSearchResponse response = await SendSearchAsync(body, kind, false, "catalog probe", cancellationToken);
            // A failed probe counts as no documents, so the caller goes on to the fallback
            // variants instead of stopping.
            return response.Success && response.Total > 0;
        }

        /// <summary>
        /// Runs the strict (or plain ranking) query first and escalates to the fallback variants
        /// only when it matched nothing.
        /// </summary>
        private async Task<EngineSearchResult> ExecuteSearchAsync(EngineSearchRequest request, bool allowSuggestion,
            bool logZeroResults, CancellationToken cancellationToken)
        {
            // No served index means no search; the result carries a failure rather than an
            // exception.
            IndexMeta meta = await GetServingMetaAsync();
            if (meta == null)
            {
                return Fail("Elasticsearch search index is not available.");
            }

            SearchPlan plan = BuildPlan(request, meta);
            // Only keyword searches outside autocomplete track counts and may escalate.
            // Ranking-only and autocomplete requests always stop after the first query.
            bool trackCounts = plan.HasTokens && !request.Autocomplete;

            // Keywords that normalize to nothing, and empty autocomplete input, succeed with no
            // ids and a zero total without an engine call.
            if (plan.KeywordsNormalizedAway || (request.Autocomplete && !plan.HasTokens))
            {
                return new EngineSearchResult
                {
                    Success = true,
                    Stage = request.Autocomplete ? SearchStage.None : SearchStage.Strict,
                    Facets = plan.IncludeFacets ? new FacetResult() : null
                };
            }

            // A page beyond the window returns no ids but reports the window as the total, so the
            // pager stays consistent with earlier pages.
            if (plan.DeepPage)
            {
                return new EngineSearchResult
                {
                    Success = true,
                    TotalCount = plan.MaxResultWindow,
                    Stage = trackCounts ? SearchStage.Strict : SearchStage.None,
                    Facets = plan.IncludeFacets ? new FacetResult() : null
                };
            }

            // Spec-group expansion needs a database lookup, so it runs only when facet counts are
            // requested and a spec-group clause exists.
            if (plan.IncludeFacets && plan.FacetClauses.Any(clause => clause.IsSpecGroup))
            {
                plan.FacetGroupsForPostFilter = await ResolveFacetGroupsByAttributeAsync(plan.FacetClauses);
            }

            SearchStage initialStage = trackCounts ? SearchStage.Strict : SearchStage.None;
            EngineRequestKind kind = ResolveRequestKind(request);
            // Each kind of search gets its own label, so the error throttle treats their failures
            // separately.
            string operation = request.Autocomplete ? "Search (Autocomplete)" : trackCounts ? "Search (Fast)" : "Search (Ranking)";
            ParsedSearchResponse parsed = await SendSearchAsync(ConstructBody(plan, initialStage), kind, plan.IncludeFacets,
                operation, cancellationToken);

            if (!parsed.Success)
            {
                return Fail(parsed.Error);
            }

            // Built before the escalation decision, because it is returned unchanged when no
            // fallback finds anything.
            EngineSearchResult strictResult = BuildSuccessResult(parsed, plan, initialStage);
            if (!trackCounts)
            {
                return strictResult;
            }

            // A post-filtered search whose unfiltered base has matches keeps the strict answer.
            if (parsed.Total > 0 || (plan.AddPostFilter && parsed.BaseCount > 0))
            {
                return strictResult;
            }

            // For example, keywords that match in another category but not in the current one give
            // zero here. The probe then finds documents, so the strict zero is kept, and no
            // broader variant is sent and no zero-result keywords are logged.
            bool hasNarrowing = plan.FacetClauses.Count > 0 || FilterBuilder.HasNarrowingFilters(request);
            if (hasNarrowing && await CatalogHasDocumentsAsync(plan, kind, cancellationToken))
            {
                return strictResult;
            }

            // The fallback result keeps the strict query's facets only when no variant had hits.
            EngineSearchResult result = await ExecuteFallbackStagesAsync(plan, strictResult, allowSuggestion, cancellationToken);

            // Only a query that genuinely yielded nothing is worth diagnosing.
            if (result.TotalCount == 0 && logZeroResults)
            {
                RecordZeroResultKeywords(plan);
            }

            return result;
        }

        /// <summary>
        /// Records the normalized keywords that produced no results.
        /// </summary>
        private void RecordZeroResultKeywords(SearchPlan plan)
        {
            // The log form is limited to MaxZeroResultKeywordLength. An empty form records
            // nothing.
            string keywords = QueryNormalizer.ToLogForm(plan.Query, MaxZeroResultKeywordLength);
            if (string.IsNullOrEmpty(keywords))
            {
                return;
            }

            // Records the requested language, not the index language it may have been mapped to.
            _zeroResultLog.Record(keywords, plan.Request.StoreId, plan.Request.LanguageId);
        }

        /// <summary>
        /// Runs the remaining recall variants, and the did-you-mean suggestion when enabled, as one
        /// multi-search request and returns the first variant that matched anything.
        /// </summary>
        private async Task<EngineSearchResult> ExecuteFallbackStagesAsync(SearchPlan plan, EngineSearchResult strictResult,
            bool allowSuggestion, CancellationToken cancellationToken)
        {
            // Three lists kept in step: entry i describes body i, and response i of the
            // multi-search is matched back to them by position.
            List<SearchStage> stages = new List<SearchStage>();
            List<JsonObject> bodies = new List<JsonObject>();
            List<bool> facetFlags = new List<bool>();

            // This order sets the priority of the variants: the first one with hits is returned
            // even if a later one matches more. Prefix always runs; fuzzy and relaxed depend on
            // settings.
            foreach (SearchStage candidate in new[] { SearchStage.Prefix, SearchStage.Fuzzy, SearchStage.Relaxed })
            {
                bool enabled = candidate == SearchStage.Prefix
                    || (candidate == SearchStage.Fuzzy && _elasticSearchSettings.EnableFuzzyStage)
                    || (candidate == SearchStage.Relaxed && _elasticSearchSettings.EnableRelaxedStage);

                if (!enabled)
                {
                    continue;
                }

                // A variant that cannot be built is left out of all three lists, so positions stay
                // aligned.
                JsonObject body = ConstructBody(plan, candidate);
                if (body == null)
                {
                    continue;
                }

                stages.Add(candidate);
                bodies.Add(body);
                facetFlags.Add(plan.IncludeFacets);
            }

            bool wantSuggestion = allowSuggestion && _elasticSearchSettings.EnableDidYouMean;
            int suggestionIndex = -1;

            if (wantSuggestion)
            {
                // The suggestion body goes last, and its position is remembered so the result loop
                // can skip it. Its facets are never parsed.
                suggestionIndex = bodies.Count;
                stages.Add(SearchStage.None);
                bodies.Add(ConstructSuggestionBody(plan));
                facetFlags.Add(false);
            }

            // With no variant and no suggestion, no request is sent and the strict zero stands.
            if (bodies.Count == 0)
            {
                return strictResult;
            }

            IList<ParsedSearchResponse> parsedList = await SendMultiSearchAsync(bodies, facetFlags,
                ResolveRequestKind(plan.Request), cancellationToken);
            // A transport failure or a response count mismatch leaves the strict zero result. Both
            // are already logged by SendMultiSearchAsync.
            if (parsedList == null)
            {
                return strictResult;
            }

            for (int i = 0; i < parsedList.Count; i++)
            {
                if (i == suggestionIndex)
                {
                    continue;
                }

                ParsedSearchResponse parsed = parsedList[i];
                if (!parsed.Success)
                {
                    // A failed variant is logged under a stage-specific label and the next variant
                    // is tried.
                    await LogErrorOnceAsync(DescribeStage(stages[i]) + " fallback", parsed.Error);
                    continue;
                }

                if (parsed.Total <= 0)
                {
                    continue;
                }

                // The result reports the stage that matched and carries that variant's own facets
                // and price range.
                EngineSearchResult result = BuildSuccessResult(parsed, plan, stages[i]);

                // The strict pass already spent a request before escalating, so its duration is part
                // of the cost of this answer.
                result.TookMs += strictResult.TookMs;
                return result;
            }

            // Reached only when no variant had hits, so the suggestion is attached to the strict
            // zero result.
            if (suggestionIndex >= 0)
            {
                ParsedSearchResponse suggestionResponse = parsedList[suggestionIndex];
                if (suggestionResponse.Success)
                {
                    // BuildSuggestion returns null when the suggestion says the same as the typed
                    // query, so no redundant prompt is shown.
                    strictResult.Suggestion = BuildSuggestion(suggestionResponse.Suggestion, plan.Query);
                }
                else
                {
                    await LogErrorOnceAsync("did-you-mean", suggestionResponse.Error);
                }
            }

            return strictResult;
        }
        #endregion

        #region Engine transport

        /// <summary>
        /// Sends one search body to the serving index and parses the response.
        /// </summary>
        private async Task<ParsedSearchResponse> SendSearchAsync(JsonObject body, EngineRequestKind kind, bool parseFacets,
            string operation, CancellationToken cancellationToken)
        {
            string bodyJson = body.ToJsonString(CompactJsonOptions);
            // The alias name is escaped as one path segment. With allow_no_indices=false, an alias
            // that points at no index gives an error instead of an empty success.
            string path = Uri.EscapeDataString(_indexManager.GetAliasName()) + "/_search?ignore_unavailable=true&allow_no_indices=false";

            if (_elasticSearchSettings.showDebugInfo)
            {
                // The body is logged before sending, so a request that never returns is still on
                // record.
                await _zendatraLogger.LogMessageAsync("SearchEngineService " + operation + " POST " + path + Environment.NewLine + Truncate(bodyJson, BodyLogLimit));
            }

            EngineResponse engineResponse = await _engineClient.SendAsync(
                EngineRequest.Post(path, bodyJson, kind, "application/json"),
                cancellationToken);

            // A null response or any non-success status becomes a failed parsed response with a
            // readable error instead of an exception.
            if (engineResponse == null || !engineResponse.IsSuccess)
            {
                string error = DescribeTransportFailure(engineResponse);

                // A request aborted because the caller cancelled it is not an engine defect, so
                // it is not logged.
                if (!cancellationToken.IsCancellationRequested)
                {
                    await LogErrorOnceAsync(operation, error);
                }

                return new ParsedSearchResponse { Success = false, Error = error };
            }

            // A well-formed HTTP answer can still fail to parse; that is logged under the same
            // operation label and returned as a failure.
            ParsedSearchResponse parsed = SearchResponseParser.ParseSearch(engineResponse.Body, parseFacets);
            if (!parsed.Success)
            {
                await LogErrorOnceAsync(operation, parsed.Error);
                return parsed;
            }

            if (_elasticSearchSettings.showDebugInfo)
            {
                // took is the engine's own timing, and roundTrip adds the transport time measured
                // by the client.
                await _zendatraLogger.LogMessageAsync("SearchEngineService " + operation + " returned total=" + parsed.Total.ToString()
                    + " returned=" + parsed.ProductIds.Count.ToString()
                    + " took=" + parsed.TookMs.ToString() + "ms"
                    + " roundTrip=" + engineResponse.ElapsedMs.ToString() + "ms");
            }

            return parsed;
        }

        /// <summary>
        /// Sends several search bodies as one _msearch request. Returns null when the request fails
        /// or the response count does not match; failed sub-requests are returned to the caller as
        /// unsuccessful parsed responses.
        /// </summary>
        private async Task<IList<ParsedSearchResponse>> SendMultiSearchAsync(IList<JsonObject> bodies, IList<bool> parseFacets,
            EngineRequestKind kind, CancellationToken cancellationToken)
        {
            string indexName = _indexManager.GetAliasName();
            // Every sub-search gets the same header line naming the alias, so the path below needs
            // no index.
            string header = new JsonObject { ["index"] = indexName }.ToJsonString(CompactJsonOptions);
            StringBuilder payload = new StringBuilder();

            foreach (JsonObject body in bodies)
            {
                // NDJSON layout: a header line, then a body line, each ending with '\n'. _msearch
                // also requires the final newline.
                payload.Append(header).Append('\n').Append(body.ToJsonString(CompactJsonOptions)).Append('\n');
            }

            string payloadText = payload.ToString();
            string path = "_msearch?ignore_unavailable=true&allow_no_indices=false";

            if (_elasticSearchSettings.showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync("MultiSearch POST " + path + Environment.NewLine + Truncate(payloadText, BodyLogLimit));
            }

            EngineResponse engineResponse = await _engineClient.SendAsync(
                EngineRequest.Post(path, payloadText, kind, NdJsonMediaType),
                cancellationToken);

            if (engineResponse == null || !engineResponse.IsSuccess)
            {
                // Cancellation aborts silently, as in SendSearchAsync.
                if (!cancellationToken.IsCancellationRequested)
                {
                    await LogErrorOnceAsync("fallback search", DescribeTransportFailure(engineResponse));
                }

                return null;
            }

            // The per-body flags tell the parser which responses need facets parsed.
            IList<ParsedSearchResponse> parsedList = SearchResponseParser.ParseMultiSearch(engineResponse.Body, parseFacets);

            // Responses are matched to stages by position, so a count mismatch makes the whole set
            // unusable.
            if (parsedList.Count != bodies.Count)
            {
                await LogErrorOnceAsync("fallback search", "The fallback query returned an unexpected number of responses.");
                return null;
            }

            return parsedList;
        }

        private static EngineRequestKind ResolveRequestKind(EngineSearchRequest request)
        {
            // An explicitly set kind, such as Admin, wins. The enum default means unset, and the
            // kind is then derived from the autocomplete flag.
            if (request.RequestKind != default(EngineRequestKind))
            {
                return request.RequestKind;
            }

            return request.Autocomplete ? EngineRequestKind.Autocomplete : EngineRequestKind.Search;
        }
        #endregion

        #region Response shaping

        private static EngineSearchResult BuildSuccessResult(ParsedSearchResponse parsed, SearchPlan plan, SearchStage stage)
        {
            EngineSearchResult result = new EngineSearchResult
            {
                Success = true,
                ProductIds = parsed.ProductIds ?? new List<int>(),

                // The bounded listing path can page only across the serving window, so the returned
                // provider total is capped to that window instead of reporting beyond it.
                TotalCount = (int)Math.Max(0L, Math.Min(parsed.Total, plan.MaxResultWindow)),
                Stage = stage,
                TookMs = parsed.TookMs
            };

            if (plan.IncludeFacets)
            {
                // Price bounds come from the parser's base values. Facets default to an empty
                // result so callers that asked for them never get null.
                result.Facets = parsed.Facets ?? new FacetResult();
                result.MinPrice = parsed.BaseMinPrice;
                result.MaxPrice = parsed.BaseMaxPrice;
            }

            return result;
        }

        /// <summary>
        /// Returns the cleaned suggestion text, or null when it tokenizes to the same query the
        /// customer already typed.
        /// </summary>
        private static string BuildSuggestion(string suggestion, NormalizedQuery query)
        {
            if (string.IsNullOrWhiteSpace(suggestion))
            {
                return null;
            }

            // A suggestion that cleans down to nothing is dropped.
            string cleaned = QueryNormalizer.Clean(suggestion);
            if (cleaned.Length == 0)
            {
                return null;
            }

            // The typed tokens and the tokens of the suggestion are each joined with single spaces
            // and compared ordinally. The cleaned text, not the token form, is returned.
            string original = string.Join(" ", query.Tokens);
            string suggested = string.Join(" ", CodeNormalizer.Tokenize(cleaned));

            return string.Equals(original, suggested, StringComparison.Ordinal) ? null : cleaned;
        }

        /// <summary>
        /// Every failure path returns this shape: not successful, the error text, and no stage.
        /// </summary>
        private static EngineSearchResult Fail(string error)
        {
            return new EngineSearchResult
            {
                Success = false,
                Error = error,
                Stage = SearchStage.None
            };
        }
        #endregion

        #region Facet groups

        /// <summary>
        /// Expands each specification group clause to every option id of the attributes its
        /// selected options belong to. Returns null when a group cannot be resolved.
        /// </summary>
        private async Task<IList<IList<int>>> ResolveFacetGroupsByAttributeAsync(IList<FacetClause> clauses)
        {
            try
            {
                // Only spec-group clauses are expanded; the list of resolved groups follows their
                // order in the clauses.
                List<FacetClause> groups = clauses.Where(clause => clause.IsSpecGroup).ToList();
                List<int> selectedIds = groups.SelectMany(group => group.OptionIds).Distinct().ToList();
                // Spec groups with no selected options leave nothing to resolve, which gives null.
                if (selectedIds.Count == 0)
                {
                    return null;
                }

                // This query is not run on its own. It is composed into the next one as a
                // subquery, so the lookup is a single database query.
                IQueryable<int> attributeIds = _specificationAttributeOptionRepository.Table
                    .Where(option => selectedIds.Contains(option.Id))
                    .Select(option => option.SpecificationAttributeId);

                // Loads every option of every attribute touched by a selection, with its attribute
                // id.
                var options = await _specificationAttributeOptionRepository.Table
                    .Where(option => attributeIds.Contains(option.SpecificationAttributeId))
                    .Select(option => new { option.Id, option.SpecificationAttributeId })
                    .ToListAsync();

                Dictionary<int, int> attributeByOption = options.ToDictionary(option => option.Id, option => option.SpecificationAttributeId);
                List<IList<int>> resolved = new List<IList<int>>();

                foreach (FacetClause group in groups)
                {
                    // Selected ids that are not in the option table are ignored when mapping a
                    // group to its attributes.
                    List<int> groupAttributeIds = group.OptionIds
                        .Where(attributeByOption.ContainsKey)
                        .Select(id => attributeByOption[id])
                        .Distinct()
                        .ToList();

                    if (groupAttributeIds.Count == 0)
                    {
                        // One group with no known attribute makes the whole result null rather
                        // than a partial list.
                        return null;
                    }

                    // For example, selecting option 5 of an attribute whose options are 4, 5 and 6
                    // adds the list {4, 5, 6} for that group.
                    resolved.Add(options
                        .Where(option => groupAttributeIds.Contains(option.SpecificationAttributeId))
                        .Select(option => option.Id)
                        .ToList());
                }

                return resolved;
            }
            catch (Exception ex)
            {
                // Database failures are logged and give null, and the search goes on without
                // resolved groups.
                await LogErrorOnceAsync("ResolveFacetGroups", ex.Message, ex);
                return null;
            }
        }
        #endregion
        #region Utilities

        private async Task LogErrorOnceAsync(string operation, string message, Exception exception = null)
        {
            try
            {
                // The debug log gets every occurrence with the full exception; only the system-log
                // warning below is throttled.
                if (_elasticSearchSettings.showDebugInfo)
                {
                    await _zendatraLogger.LogMessageAsync("ERROR in " + operation + ": " + message
                        + (exception == null ? string.Empty : Environment.NewLine + exception.ToString()));
                }

                DateTime currentUtc = DateTime.UtcNow;
                DateTime lastLoggedUtc;
                // A warning for the same operation within the last minute suppresses this one.
                if (RecentErrorUtcByOperation.TryGetValue(operation, out lastLoggedUtc)
                    && currentUtc - lastLoggedUtc < ErrorLogSuppressionWindow)
                {
                    return;
                }

                // The time is stored before the warning is written, so later calls within the
                // window are suppressed.
                RecentErrorUtcByOperation[operation] = currentUtc;
                await _logger.WarningAsync("SearchEngineService " + operation + " failed: " + Truncate(message, 2000), exception);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null and empty strings come back unchanged; longer text is cut to maxLength and "..." is
        /// added.
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            {
                return value;
            }

            return value.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Produces the stage names used in debug lines and in the fallback operation labels.
        /// </summary>
        private static string DescribeStage(SearchStage stage)
        {
            switch (stage)
            {
                case SearchStage.Strict:
                    return "Strict";
                case SearchStage.Fuzzy:
                    return "Fuzzy";
                case SearchStage.Relaxed:
                    return "Relaxed";
                case SearchStage.Prefix:
                    return "Prefix";
                default:
                    return "None";
            }
        }

        private static string DescribeTransportFailure(EngineResponse response)
        {
            if (response == null)
            {
                return "Elasticsearch returned no response.";
            }

            // The client's own error text is preferred; otherwise the error is taken from the
            // response body.
            string error = !string.IsNullOrEmpty(response.Error) ? response.Error : SearchResponseParser.ParseError(response.Body);

            // Status 0 or a transport flag means no HTTP answer was received, so no status code is
            // reported.
            if (response.IsTransportError || response.StatusCode == 0)
            {
                return "Elasticsearch transport error: " + (string.IsNullOrEmpty(error) ? "no details" : error);
            }

            return "Elasticsearch returned HTTP " + response.StatusCode.ToString() + ": "
                + (string.IsNullOrEmpty(error) ? "no details" : error);
        }
        #endregion
    }
}
