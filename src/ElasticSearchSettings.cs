using Nop.Core.Configuration;
namespace MelveVo.Plugin.Search.Elastic
{
    /// <summary>
    /// Configures Elasticsearch integration for the nopCommerce storefront search plugin.
    ///
    /// This plugin replaces the built-in SQL search (keyword search, free-text product search,
    /// autocomplete, and the search listing filter panel) with Elasticsearch-powered queries.
    ///
    /// Feature overview:
    ///   ✔  Candidate generation via several mechanisms:
    ///        1. Plain multi_match against the resolved search fields and boosts.
    ///        2. Fallbacks: optional fuzzy stage (Levenshtein distance based) and relaxed minimum-should-match stage for typo tolerance and multi-token resilience.
    ///        3. Optional infix stage (k-gram index) for degraded substring/whole-word matching.
    ///   ✔  Returns ProductIds, optionally mapped back to nopCommerce entities.
    ///   ✔  Also supports manufacturers, vendors, categories, news items, blog posts and forum topics.
    ///   ✔  Reversible opt-in via settings; original nopCommerce activation/fallback toggles fully respected.
    ///
    /// Elasticsearch cluster — supported authentication methods:
    ///     • None (anonymous access)
    ///     • Basic authentication (username + password)
    ///     • API key authentication
    ///     • Certificate fingerprint (for secure client connections)
    /// </summary>
    public class ElasticSearchSettings : ISettings
    {
        #region Connection, authentication, indexing

        /// <summary>
        /// Plugin on/off switch.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Dedicated store scope for this plugin instance.
        /// 0 = all stores (fallback), N ≥ 1 = store with Id N.
        /// </summary>
        public int ScopeId { get; set; }

        /// <summary>
        /// Comma-separated Elasticsearch node URLs. Used when CloudId is empty.
        /// Example: "http://127.0.0.1:9200" or "https://es1:9243, https://es2:9243"
        /// </summary>
        public string ServerUrls { get; set; }

        /// <summary>
        /// Elastic Cloud deployment identifier.
        /// When non-empty, Cloud endpoint discovery supersedes ServerUrls.
        /// Format: "deployment-name:BASE64(random-ascii).cloud-domain.es.io"
        /// </summary>
        public string CloudId { get; set; }
        /// <summary>
        /// Authentication scheme: None / Basic / ApiKey.
        /// </summary>
        public int AuthTypeId { get; set; }

        public string UserName { get; set; }
        public string Password { get; set; }
        public string ApiKey { get; set; }
        public string CertificateFingerprint { get; set; }
        public string CaCertificatePem { get; set; }

        /// <summary>
        /// Prefix for all plugin index names (e.g., "nop-").
        /// The software's product index will be named {IndexPrefix}{ScopeId}.
        /// </summary>
        public string IndexPrefix { get; set; }

        #endregion

        #region Request timeouts

        /// <summary>Timeout for search queries (default 1500 ms).</summary>
        public int SearchTimeoutMs { get; set; }

        /// <summary>Timeout for autocomplete queries (default 800 ms).</summary>
        public int AutocompleteTimeoutMs { get; set; }

        /// <summary>Timeout for bulk indexing requests (default 120 s).</summary>
        public int BulkTimeoutMs { get; set; }

        #endregion

        #region Autocomplete display panel

        /// <summary>Max hits per autocomplete page (default 5).</summary>
        public int MaxPageSize { get; set; }

        /// <summary>Max results from Elasticsearch providers per autocomplete request (default 15).</summary>
        public int MaxProviderResults { get; set; }

        /// <summary>Show SKU line in autocomplete dropdown.</summary>
        public bool AutocompleteShowSku { get; set; }

        /// <summary>Show price line in autocomplete dropdown.</summary>
        public bool AutocompleteShowPrice { get; set; }

        #endregion

        #region Description search & meta scope

        /// <summary>Whether full-text search applies to description fields.</summary>
        public int DescriptionSearchModeId { get; set; }

        /// <summary>Whether meta keywords are included in the search domain.</summary>
        public bool SearchMetaKeywords { get; set; }

        #endregion

        #region Search boosts


        /// <summary>Boost for product name field.</summary>
        public decimal NameBoost { get; set; }

        /// <summary>Boost for manufacturer name in product search.</summary>
        public decimal BrandBoost { get; set; }

        /// <summary>Boost for category name in product search.</summary>
        public decimal CategoryBoost { get; set; }

        /// <summary>Boost for tag name in product search.</summary>
        public decimal TagBoost { get; set; }

        /// <summary>Boost for specification text in product search.</summary>
        public decimal SpecBoost { get; set; }

        /// <summary>Boost for keyword filter field.</summary>
        public decimal KeywordBoost { get; set; }

        /// <summary>Boost for variant codes (GTIN, MPN, manufacturerPartNumber).</summary>
        public decimal VariantBoost { get; set; }

        /// <summary>Boost for short description field.</summary>
        public decimal ShortDescriptionBoost { get; set; }

        /// <summary>Boost for full description field.</summary>
        public decimal FullDescriptionBoost { get; set; }

        /// <summary>
        /// Weight of the soft popularity signal. Normalized into 0–1 by PopularityScorer.
        /// </summary>
        public decimal PopularityWeight { get; set; }

        /// <summary>Boost for in-stock products (0 = disabled).</summary>
        public decimal InStockBoost { get; set; }

        /// <summary>Maximum combined business boost cap (default 2.0).</summary>
        public decimal MaxBusinessBoost { get; set; }

        #endregion

        #region Automatic fallback stages

        /// <summary>Enable the optional 'fuzzy' stage for typo tolerance.</summary>
        public bool EnableFuzzyStage { get; set; }

        /// <summary>Enable the optional 'relaxed' minimum-should-match stage for multi-token queries.</summary>
        public bool EnableRelaxedStage { get; set; }

        /// <summary>
        /// Enable the last-resort infix fallback stage that runs against the k-gram index.
        /// This is included for advanced or special use cases. Read the wiki.
        /// </summary>
        public bool EnableInfixStage { get; set; }

        /// <summary>
        /// Offer a Did you mean link in the no-results panel whenever fuzzy or recall generation produce a better hit.
        /// Applies to both search pages and autocomplete.
        /// </summary>
        public bool EnableDidYouMean { get; set; }

        #endregion

        #region Unit token signal

        /// <summary>
        /// Comma-separated unit tokens whose numeric prefix should be boosted. Default: mg,ml,g,l,oz,watt,lb,kg,pcs,set
        /// </summary>
        public string UnitTokens { get; set; }

        #endregion

        #region Exact-code redirect & zero-result logging

        /// <summary>Disable or enable Exact Code Redirect.</summary>
        public bool ExactCodeRedirect { get; set; }

        /// <summary>Log queries that return zero results to the activity log.</summary>
        public bool LogZeroResults { get; set; }

        #endregion

        #region Sort options — Search page

        /// <summary>
        /// Comma-separated sort option IDs for the search page most-appropriate ('Relevance') sort.
        /// See <see cref="Services.Sorting.ZendatraSortIds"/> for ID constants.
        /// </summary>
        public string SearchSortOptions { get; set; }

        /// <summary>Comma-separated sort option IDs for category pages.</summary>
        public string CategorySortOptions { get; set; }

        /// <summary>Comma-separated sort option IDs for manufacturer pages.</summary>
        public string ManufacturerSortOptions { get; set; }

        /// <summary>Comma-separated sort option IDs for vendor pages.</summary>
        public string VendorSortOptions { get; set; }

        /// <summary>Comma-separated sort option IDs for tag pages.</summary>
        public string TagSortOptions { get; set; }

        /// <summary>Default sort option ID for search page.</summary>
        public int SearchDefaultSort { get; set; }

        /// <summary>Default sort option ID for category pages.</summary>
        public int CategoryDefaultSort { get; set; }

        /// <summary>Default sort option ID for manufacturer pages.</summary>
        public int ManufacturerDefaultSort { get; set; }

        /// <summary>Default sort option ID for vendor pages.</summary>
        public int VendorDefaultSort { get; set; }

        /// <summary>Default sort option ID for tag pages.</summary>
        public int TagDefaultSort { get; set; }

        /// <summary>Push out-of-stock products to the bottom of the display result. Applies to all sorts except 'Relevance' (SearchSortOptions).</summary>
        public bool OutOfStockLast { get; set; }

        #endregion

        #region Date metadata & ranking

        /// <summary>
        /// For "Just Added" (newest) sort: which date to use.
        /// 0 = publish date · 1 = both (newer of) · 2 = creation date
        /// </summary>
        public int NewestDateSourceId { get; set; }

        /// <summary>Half-life in days for recency decay in Best Sellers sort (default 30).</summary>
        public int BestSellersHalfLifeDays { get; set; }

        /// <summary>Rolling window in days for Best Sellers aggregation (default 180).</summary>
        public int BestSellersWindowDays { get; set; }

        /// <summary>Include pending orders in Best Sellers sort.</summary>
        public bool BestSellersCountPending { get; set; }

        /// <summary>Resolve statistics per store scope in Best Sellers sort.</summary>
        public bool PerStoreStats { get; set; }

        /// <summary>Minimum units sold in window before trusting bestsellers evidence in sorting (default 10).</summary>
        public int StatsReadyMinUnits { get; set; }

        /// <summary>Minimum distinct products in window before trusting bestsellers evidence in sorting (default 5).</summary>
        public int StatsReadyMinProducts { get; set; }

        /// <summary>Bayesian prior mean (m) for product rating score (default 3.5).</summary>
        public decimal RatingPrior { get; set; }

        /// <summary>Bayesian prior weight (C) — reviews at prior strength (default 10).</summary>
        public int RatingMinReviews { get; set; }

        #endregion

        #region Facets & filter panel

        /// <summary>
        /// Widget zone after which the custom filter panel block is rendered.
        /// Default: main_column_swatches_before_products_box_after
        /// </summary>
        public string FacetsWidgetZone { get; set; }

        /// <summary>Maximum items per aggregation bucket in the filter panel (default 50).</summary>
        public int MaxFacetValues { get; set; }

        #endregion

        #region Store lifecycle & operations

        /// <summary>Number of mass-update entities that triggers a full index rebuild (default 5000).</summary>
        public int MassChangeRebuildThreshold { get; set; }

        /// <summary>Automatically check index health on startup and rebuild with missing docs.</summary>
        public bool AutoRebuild { get; set; }

        /// <summary>
        /// When enabled, displays grand total duration, timing breakdown per search stage, and the exact Elasticsearch
        /// JSON query body (bool must clause) under every search listing and autocomplete dropdown.
        /// Useful for development and query tuning; should be disabled in production.
        /// </summary>
        public bool showDebugInfo { get; set; }


        #endregion

        public string SerialNumber { get; set; }

        public int Version { get; set; }

        public ElasticSearchSettings() { }
    }
}
