/*
 * Holds the plug-in's English locale texts in one static key-to-text map and writes them through
 * the store's localization service. Some key groups are built on ElasticDefaults.AdminLocalePrefix
 * and others on literal prefixes, so only part of the key space moves if that shared prefix
 * changes. InstallAsync writes the whole map in one call. UpdateAsync checks each language key by
 * key and writes only the keys whose text is empty or absent. UnInstallAsync deletes every key in
 * the map. All three resolve their services from the static engine context when they are called,
 * so they depend on the engine having been started.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Search.Elastic;

/// <summary>
/// The English texts of every locale resource the plug-in reads: installed with the plug-in, added where missing on an
/// update or when a language is created, and removed with the plug-in.
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// Status-panel labels (serving state, index, queue, reconcile and watermark) are keyed as this
    /// prefix plus a field name. For example, Status + "IsServing" gives AdminLocalePrefix followed
    /// by "Status.IsServing". No separator is added before "Status.", so any separator has to come
    /// from AdminLocalePrefix itself, the same way the plain configuration labels such as
    /// AdminLocalePrefix + "Enabled" are built.
    /// </summary>
    private const string Status = ElasticDefaults.AdminLocalePrefix + "Status.";
    /// <summary>
    /// Messages of the search console, analyzer, golden set and parity run use this prefix. The
    /// parity key "Plugins.ZENDATRA.Elastic.Parity.NoReport" sits next to them in the map but is a
    /// literal key outside this prefix. Renaming this constant therefore does not move it. Texts
    /// with {0} and {1} are format strings, so a translation must keep both placeholders.
    /// </summary>
    private const string Diagnostics = ElasticDefaults.AdminLocalePrefix + "Diagnostics.";
    /// <summary>
    /// Labels and validation messages of the golden-query form use this prefix. Query.TooLong and
    /// Expected.Invalid contain a {0} placeholder for the limit or the rejected values, and Invalid
    /// takes the field's name. A translation that drops the placeholder loses that value from the
    /// message.
    /// </summary>
    private const string GoldenQueries = ElasticDefaults.AdminLocalePrefix + "GoldenQueries.";
    /// <summary>
    /// Queue-processor messages use this prefix. AliasMoved, AliasMissing and Expected hold
    /// sentence fragments ("The alias points at", "no index", "instead of") rather than whole
    /// sentences. A translation of one of them has to fit with the others when they are shown
    /// together.
    /// </summary>
    private const string Sync = ElasticDefaults.AdminLocalePrefix + "Sync.";
    /// <summary>
    /// Admin warning texts use this literal prefix, which does not depend on ElasticDefaults. It
    /// differs from Validation only by the "Field." segment, so the two groups never share a key.
    /// The "Warning" text reads as a heading. The "warning." texts start in lower case, and
    /// "Warning.Link" starts with a space, so they read as continuations of that heading, and
    /// translations need the same shape. Several warnings take {0} or {1} values such as a count, a
    /// task name or a time.
    /// </summary>
    private const string Warnings = "Plugins.Field.Search.Elastic.";
    /// <summary>
    /// Settings-validation messages use this literal prefix. The same comment block also holds keys
    /// with no prefix at all, such as "Admin.Validation.IntegerOutOfRange" and
    /// "Common.UnknownColumn". Those keys stay fixed whatever this constant holds. The range
    /// messages take the field name and the two bounds as {0}, {1} and {2}.
    /// </summary>
    private const string Validation = "Plugins.Search.Elastic.";
    /// <summary>
    /// Configuration-page action results use this lower-case literal prefix, in segments such as
    /// "rebuild.", "rollback.", "queue.", "stats.", "reconcile." and "dashboard.". The rebuild
    /// states are keyed by number: "dashboard.Rebuild.20" is "Succeeded". The same five numbers
    /// appear again as unprefixed "RebuildReason_" keys with the same texts, so a change to one set
    /// of state labels has a twin to change. The rollback notice text ends with a space and its
    /// suffix text begins with one, so that whitespace must survive translation.
    /// </summary>
    private const string Dashboard = "elasticsearch.";
    /// <summary>
    /// Texts of the synonym editor, analyzer and golden set, and the error messages shown when
    /// those actions fail, use this literal prefix. Synonyms.Errors.RuleTooLong takes the maximum
    /// length as {0}. Synonyms.Imported takes the number of imported rules as {0}.
    /// </summary>
    private const string Tools = "ZENDATRA_SearchElastic.";
    /// <summary>
    /// Zero-result log messages, listing page types (10 to 50) and admin sort-option labels use
    /// this literal prefix. The sort-option numbers 0, 15 and 100 to 104 match the storefront
    /// "Sort." keys, and the shared numbers 100 to 104 also appear under SortEnum. The SortOptions
    /// messages take the page name as {0}.
    /// </summary>
    private const string Zendatra = "Zendatra.Elastic.";
    /// <summary>
    /// Keys follow nopCommerce's "Enums." plus full type name pattern for ProductSortingEnum, with
    /// the numeric values 100 to 104 as the last segment. Their English texts repeat the storefront
    /// Sort.100–104 and admin SortOptions.100–104 texts. A wording change therefore has three
    /// places to update.
    /// </summary>
    private const string SortEnum = "Enums.Nop.Core.Domain.Catalog.ProductSortingEnum.";

    /// <summary>
    /// Every resource key the plug-in reads, with its English text.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Resources { get; } = new Dictionary<string, string>
    {
        // configuration page labels
        [ElasticDefaults.AdminLocalePrefix + "Enabled"] = "Enabled",
        [ElasticDefaults.AdminLocalePrefix + "AutoRebuild"] = "Rebuild automatically",
        [ElasticDefaults.AdminLocalePrefix + "MassChangeRebuildThreshold"] = "Mass-change rebuild threshold",
        [ElasticDefaults.AdminLocalePrefix + "ServerUrls"] = "Server URLs",
        [ElasticDefaults.AdminLocalePrefix + "CloudId"] = "Cloud ID",
        [ElasticDefaults.AdminLocalePrefix + "AuthTypeId"] = "Authentication",
        [ElasticDefaults.AdminLocalePrefix + "UserName"] = "User name",
        [ElasticDefaults.AdminLocalePrefix + "Password"] = "Password",
        [ElasticDefaults.AdminLocalePrefix + "ClearPassword"] = "Clear the password",
        [ElasticDefaults.AdminLocalePrefix + "ApiKey"] = "API key",
        [ElasticDefaults.AdminLocalePrefix + "ClearApiKey"] = "Clear the API key",
        [ElasticDefaults.AdminLocalePrefix + "CertificateFingerprint"] = "Certificate fingerprint (SHA-256)",
        [ElasticDefaults.AdminLocalePrefix + "CaCertificatePem"] = "CA certificate (PEM)",
        [ElasticDefaults.AdminLocalePrefix + "IndexPrefix"] = "Index prefix",
        [ElasticDefaults.AdminLocalePrefix + "SearchTimeoutMs"] = "Search timeout (ms)",
        [ElasticDefaults.AdminLocalePrefix + "AutocompleteTimeoutMs"] = "Autocomplete timeout (ms)",
        [ElasticDefaults.AdminLocalePrefix + "BulkTimeoutMs"] = "Bulk indexing timeout (ms)",
        [ElasticDefaults.AdminLocalePrefix + "ScopeId"] = "Scope",
        [ElasticDefaults.AdminLocalePrefix + "MaxPageSize"] = "Maximum page size",
        [ElasticDefaults.AdminLocalePrefix + "MaxProviderResults"] = "Maximum search provider results",
        [ElasticDefaults.AdminLocalePrefix + "AutocompleteShowSku"] = "Show SKU in the search box",
        [ElasticDefaults.AdminLocalePrefix + "AutocompleteShowPrice"] = "Show price in the search box",
        [ElasticDefaults.AdminLocalePrefix + "FacetsWidgetZone"] = "Facets widget zone",
        [ElasticDefaults.AdminLocalePrefix + "MaxFacetValues"] = "Maximum facet values",
        [ElasticDefaults.AdminLocalePrefix + "DescriptionSearchModeId"] = "Search in descriptions",
        [ElasticDefaults.AdminLocalePrefix + "SearchMetaKeywords"] = "Search meta keywords",
        [ElasticDefaults.AdminLocalePrefix + "NameBoost"] = "Name boost",
        [ElasticDefaults.AdminLocalePrefix + "BrandBoost"] = "Brand boost",
        [ElasticDefaults.AdminLocalePrefix + "CategoryBoost"] = "Category boost",
        [ElasticDefaults.AdminLocalePrefix + "TagBoost"] = "Tag boost",
        [ElasticDefaults.AdminLocalePrefix + "SpecBoost"] = "Specification boost",
        [ElasticDefaults.AdminLocalePrefix + "KeywordBoost"] = "Keyword boost",
        [ElasticDefaults.AdminLocalePrefix + "VariantBoost"] = "Variant boost",
        [ElasticDefaults.AdminLocalePrefix + "ShortDescriptionBoost"] = "Short description boost",
        [ElasticDefaults.AdminLocalePrefix + "FullDescriptionBoost"] = "Full description boost",
        [ElasticDefaults.AdminLocalePrefix + "PopularityWeight"] = "Popularity weight",
        [ElasticDefaults.AdminLocalePrefix + "InStockBoost"] = "In-stock boost",
        [ElasticDefaults.AdminLocalePrefix + "MaxBusinessBoost"] = "Maximum business boost",
        [ElasticDefaults.AdminLocalePrefix + "EnableFuzzyStage"] = "Fuzzy stage",
        [ElasticDefaults.AdminLocalePrefix + "EnableRelaxedStage"] = "Relaxed stage",
        [ElasticDefaults.AdminLocalePrefix + "EnableInfixStage"] = "Infix stage",
        [ElasticDefaults.AdminLocalePrefix + "EnableDidYouMean"] = "\"Did you mean\" suggestions",
        [ElasticDefaults.AdminLocalePrefix + "UnitTokens"] = "Unit tokens",
        [ElasticDefaults.AdminLocalePrefix + "ExactCodeRedirect"] = "Redirect on an exact code match",
        [ElasticDefaults.AdminLocalePrefix + "LogZeroResults"] = "Log searches without results",
        [ElasticDefaults.AdminLocalePrefix + "NewSynonymRule"] = "Synonym rule",
        [ElasticDefaults.AdminLocalePrefix + "NewSynonymLanguageId"] = "Language",
        [ElasticDefaults.AdminLocalePrefix + "SynonymsImportText"] = "Synonyms to import (CSV)",
        [ElasticDefaults.AdminLocalePrefix + "SearchDefaultSort"] = "Default sort on the search page",
        [ElasticDefaults.AdminLocalePrefix + "CategoryDefaultSort"] = "Default sort on category pages",
        [ElasticDefaults.AdminLocalePrefix + "ManufacturerDefaultSort"] = "Default sort on manufacturer pages",
        [ElasticDefaults.AdminLocalePrefix + "VendorDefaultSort"] = "Default sort on vendor pages",
        [ElasticDefaults.AdminLocalePrefix + "TagDefaultSort"] = "Default sort on tag pages",
        [ElasticDefaults.AdminLocalePrefix + "OutOfStockLast"] = "Out-of-stock products last",
        [ElasticDefaults.AdminLocalePrefix + "NewestDateSourceId"] = "Date of the newest sort",
        [ElasticDefaults.AdminLocalePrefix + "BestSellersHalfLifeDays"] = "Best sellers half-life (days)",
        [ElasticDefaults.AdminLocalePrefix + "BestSellersWindowDays"] = "Best sellers window (days)",
        [ElasticDefaults.AdminLocalePrefix + "BestSellersCountPending"] = "Count pending orders as sales",
        [ElasticDefaults.AdminLocalePrefix + "PerStoreStats"] = "Statistics per store",
        [ElasticDefaults.AdminLocalePrefix + "StatsReadyMinUnits"] = "Units sold before statistics are used",
        [ElasticDefaults.AdminLocalePrefix + "StatsReadyMinProducts"] = "Products sold before statistics are used",
        [ElasticDefaults.AdminLocalePrefix + "RatingPrior"] = "Rating prior",
        [ElasticDefaults.AdminLocalePrefix + "RatingMinReviews"] = "Minimum reviews for a rating",
        [ElasticDefaults.AdminLocalePrefix + "ConsoleQuery"] = "Query",
        [ElasticDefaults.AdminLocalePrefix + "ConsolePageTypeId"] = "Page type",
        [ElasticDefaults.AdminLocalePrefix + "ConsoleEntityId"] = "Entity ID",
        [ElasticDefaults.AdminLocalePrefix + "ConsoleSortId"] = "Sort",
        [ElasticDefaults.AdminLocalePrefix + "ConsoleStoreId"] = "Store",
        [ElasticDefaults.AdminLocalePrefix + "ConsoleLanguageId"] = "Language",
        [ElasticDefaults.AdminLocalePrefix + "ConsoleRoleIds"] = "Customer roles",
        [ElasticDefaults.AdminLocalePrefix + "AnalyzeText"] = "Text to analyze",
        [ElasticDefaults.AdminLocalePrefix + "AnalyzeField"] = "Field",
        [ElasticDefaults.AdminLocalePrefix + "AnalyzeAnalyzer"] = "Analyzer",
        [ElasticDefaults.AdminLocalePrefix + "NewGoldenQuery"] = "Query",
        [ElasticDefaults.AdminLocalePrefix + "NewGoldenStoreId"] = "Store",
        [ElasticDefaults.AdminLocalePrefix + "NewGoldenLanguageId"] = "Language",
        [ElasticDefaults.AdminLocalePrefix + "NewGoldenExpectedIds"] = "Expected product IDs",
        [ElasticDefaults.AdminLocalePrefix + "NewGoldenNotes"] = "Notes",
        [ElasticDefaults.AdminLocalePrefix + "showDebugInfo"] = "Write the debug log",
        [ElasticDefaults.AdminLocalePrefix + "StoreUrl"] = "Store URL",
        [ElasticDefaults.AdminLocalePrefix + "SerialNumber"] = "Serial number",
        [ElasticDefaults.AdminLocalePrefix + "Saved"] = "The settings were saved.",
        [ElasticDefaults.AdminLocalePrefix + "Page.Title"] = "Search engine",
        [ElasticDefaults.AdminLocalePrefix + "Page.Status"] = "Status",
        [ElasticDefaults.AdminLocalePrefix + "Page.Rebuild"] = "Rebuild the index",
        [ElasticDefaults.AdminLocalePrefix + "Page.CancelRebuild"] = "Cancel the rebuild",
        [ElasticDefaults.AdminLocalePrefix + "Page.Rollback"] = "Roll back to the previous index",
        [ElasticDefaults.AdminLocalePrefix + "Page.ProcessQueue"] = "Process the queue now",
        [ElasticDefaults.AdminLocalePrefix + "Page.RetryFailed"] = "Retry the failed items",
        [ElasticDefaults.AdminLocalePrefix + "Page.RefreshStats"] = "Refresh the statistics",
        [ElasticDefaults.AdminLocalePrefix + "Page.Reconcile"] = "Reconcile now",
        [ElasticDefaults.AdminLocalePrefix + "Page.Enable"] = "Enable the plug-in",
        [ElasticDefaults.AdminLocalePrefix + "Page.Disable"] = "Disable the plug-in",
        [ElasticDefaults.AdminLocalePrefix + "Page.RebuildStatus"] = "Rebuild status (JSON)",
        [ElasticDefaults.AdminLocalePrefix + "Page.Settings"] = "Settings",
        [ElasticDefaults.AdminLocalePrefix + "Page.SortOptions"] = "Sort options and their positions",
        [ElasticDefaults.AdminLocalePrefix + "Page.SortOptions.Search"] = "Search",
        [ElasticDefaults.AdminLocalePrefix + "Page.SortOptions.Category"] = "Category",
        [ElasticDefaults.AdminLocalePrefix + "Page.SortOptions.Manufacturer"] = "Manufacturer",
        [ElasticDefaults.AdminLocalePrefix + "Page.SortOptions.Vendor"] = "Vendor",
        [ElasticDefaults.AdminLocalePrefix + "Page.SortOptions.Tag"] = "Tag",
        [ElasticDefaults.AdminLocalePrefix + "Page.Save"] = "Save",
        [ElasticDefaults.AdminLocalePrefix + "Page.Synonyms"] = "Synonyms",
        [ElasticDefaults.AdminLocalePrefix + "Page.Toggle"] = "Enable or disable",
        [ElasticDefaults.AdminLocalePrefix + "Page.Delete"] = "Delete",
        [ElasticDefaults.AdminLocalePrefix + "Page.Add"] = "Add",
        [ElasticDefaults.AdminLocalePrefix + "Page.Import"] = "Import",
        [ElasticDefaults.AdminLocalePrefix + "Page.Export"] = "Export",
        [ElasticDefaults.AdminLocalePrefix + "Page.Console"] = "Search console",
        [ElasticDefaults.AdminLocalePrefix + "Page.Run"] = "Run",
        [ElasticDefaults.AdminLocalePrefix + "Page.Analyze"] = "Analyzer",
        [ElasticDefaults.AdminLocalePrefix + "Page.GoldenQueries"] = "Golden queries",
        [ElasticDefaults.AdminLocalePrefix + "Page.RunParity"] = "Compare with the store's own search",
        [ElasticDefaults.AdminLocalePrefix + "Page.ZeroResults"] = "Searches without results",
        [ElasticDefaults.AdminLocalePrefix + "Page.ClearZeroResults"] = "Clear the list",
        [ElasticDefaults.AdminLocalePrefix + "Page.DebugLog"] = "Debug log",
        [ElasticDefaults.AdminLocalePrefix + "Page.GetLogFile"] = "Download the log",
        [ElasticDefaults.AdminLocalePrefix + "Page.ClearLogFile"] = "Clear the log",
        [ElasticDefaults.AdminLocalePrefix + "Page.License"] = "Licence",
        [ElasticDefaults.AdminLocalePrefix + "Page.LicenseStatus"] = "Licence status",
        [ElasticDefaults.AdminLocalePrefix + "Page.TrialPeriodEnd"] = "Trial ends",
        [ElasticDefaults.AdminLocalePrefix + "Page.ExtendTrial"] = "Extend the trial",
        [Status + "IsActiveSearchProvider"] = "Active search provider",
        [Status + "StatsReady"] = "Statistics ready",
        [Status + "RatingMean"] = "Mean rating",
        [Status + "LastStatsRun"] = "Last statistics run",
        [Status + "EngineConfigured"] = "Engine configured",
        [Status + "EngineReachable"] = "Engine reachable",
        [Status + "EngineDescription"] = "Engine",
        [Status + "CircuitOpen"] = "Circuit open",
        [Status + "AliasName"] = "Alias",
        [Status + "IsServing"] = "Serving",
        [Status + "ServingIndex"] = "Serving index",
        [Status + "PreviousIndex"] = "Previous index",
        [Status + "DocumentCount"] = "Documents",
        [Status + "EligibleProductCount"] = "Eligible products",
        [Status + "MappingVersion"] = "Mapping version",
        [Status + "IndexSiteUrl"] = "Index site URL",
        [Status + "IndexCreatedOn"] = "Index created on",
        [Status + "IndexLanguages"] = "Index languages",
        [Status + "RebuildRequired"] = "Rebuild required",
        [Status + "Rebuild"] = "Rebuild",
        [Status + "QueuePending"] = "Pending queue items",
        [Status + "QueueFailed"] = "Failed queue items",
        [Status + "QueueOldestAge"] = "Oldest pending item",
        [Status + "LastQueueRun"] = "Last queue run",
        [Status + "LastReconcile"] = "Last reconcile",
        [Status + "Watermark"] = "Watermark",
        [Status + "ProductService"] = "Product service decorated",

        // golden queries
        [GoldenQueries + "Query"] = "Query",
        [GoldenQueries + "Query.Required"] = "Enter a query.",
        [GoldenQueries + "Query.TooLong"] = "The query may have at most {0} characters.",
        [GoldenQueries + "Expected"] = "Expected product IDs",
        [GoldenQueries + "Expected.Invalid"] = "Not product IDs: {0}",
        [GoldenQueries + "Expected.Required"] = "Enter the expected product IDs.",
        [GoldenQueries + "Expected.TooLong"] = "The list of expected product IDs is too long.",
        [GoldenQueries + "Store"] = "Store",
        [GoldenQueries + "Language"] = "Language",
        [GoldenQueries + "Invalid"] = "{0} is not valid.",
        [GoldenQueries + "Saved"] = "The golden query was saved.",
        [GoldenQueries + "SaveError"] = "The golden query could not be saved.",

        // diagnostics
        [Diagnostics + "EmptyRequest"] = "Enter a query.",
        [Diagnostics + "NotConfigured"] = "The search engine is not configured.",
        [Diagnostics + "UnknownError"] = "Unknown error.",
        [Diagnostics + "InvalidResponse"] = "The search engine sent a response that could not be read.",
        [Diagnostics + "Analyze.EmptyText"] = "Enter a text to analyze.",
        [Diagnostics + "GoldenSet.QueryFailed"] = "The query \"{0}\" failed: {1}",
        [Diagnostics + "Parity.NotDecorated"] = "The product service is not decorated by the plug-in.",
        [Diagnostics + "Parity.NoCategories"] = "There is no published category to compare.",
        [Diagnostics + "Parity.SampleFailed"] = "The sample \"{0}\" failed: {1}",
        ["Plugins.ZENDATRA.Elastic.Parity.NoReport"] = "No parity report.",

        // queue processor messages
        [Sync + "Disabled"] = "The plug-in is disabled.",
        [Sync + "NotConfigured"] = "The search engine is not configured.",
        [Sync + "FullReindexRunning"] = "A full rebuild is running.",
        [Sync + "NotServing"] = "The index is not serving.",
        [Sync + "TaskRunning"] = "A rebuild task is running.",
        [Sync + "AliasMoved"] = "The alias points at",
        [Sync + "AliasMissing"] = "no index",
        [Sync + "Expected"] = "instead of",

        // settings validation
        [Validation + "CloudIdInvalid"] = "The cloud ID is not valid.",
        [Validation + "ServersRequired"] = "Enter at least one server URL or a cloud ID.",
        [Validation + "UserNameRequiredForBasic"] = "Basic authentication needs a user name.",
        [Validation + "ApiKeyRequired"] = "API key authentication needs an API key.",
        [Validation + "FingerprintInvalid"] = "The certificate fingerprint must be 64 hexadecimal characters.",
        [Validation + "CaPemInvalid"] = "The CA certificate is not a valid PEM certificate.",
        [Validation + "IndexPrefixInvalid"] = "The index prefix may hold only lower-case letters, digits, '-' and '_'.",
        [Validation + "UnknownUnitTokens"] = "Unknown unit tokens: {0}",
        [Validation + "ReindexRequired"] = "These changes take effect after a rebuild: {0}",
        ["Admin.Validation.ValueNotAllowed"] = "The value of {0} is not allowed.",
        ["Admin.Validation.IntegerOutOfRange"] = "{0} must be between {1} and {2}.",
        ["Admin.Validation.DecimalOutOfRange"] = "{0} must be between {1} and {2}.",
        ["Common.UnknownColumn"] = "Unknown",

        // engine connection
        ["ElasticSearch.ConnectionStatus.NotConfigured"] = "No server URL or cloud ID is set.",
        ["ElasticSearch.ConnectionStatus.CloudIdUnparseable"] = "The cloud ID cannot be read.",
        ["ElasticSearch.ConnectionStatus.CredentialsMissing"] = "The user name or password is missing.",
        ["ElasticSearch.ConnectionStatus.ApiKeyMissing"] = "The API key is missing.",

        // configuration page actions
        [Dashboard + "ErrorSettings"] = "The search engine is not configured.",
        [Dashboard + "Error"] = "An error occurred.",
        [Dashboard + "rebuild.Started"] = "The rebuild has started.",
        [Dashboard + "rebuild.AlreadyRunning"] = "A rebuild is already running.",
        [Dashboard + "rebuild.StartFailed"] = "The rebuild could not be started.",
        [Dashboard + "rebuild.CancelRequested"] = "The rebuild will stop shortly.",
        [Dashboard + "rebuild.RollbackHealthCheckFailed"] = "The cluster health could not be read after the rollback.",
        [Dashboard + "rebuild.HealthCheckUnreachable"] = "The search engine cannot be reached.",
        [Dashboard + "rebuild.HealthCheckFailed"] = "The cluster health check failed.",
        [Dashboard + "rollback.Failed"] = "The rollback failed.",
        [Dashboard + "rollback.Succeeded"] = "The alias points at the previous index again.",
        [Dashboard + "rollback.PostRollbackIndexMissing"] = "The index is missing after the rollback.",
        [Dashboard + "rollback.RedHealth"] = "The cluster is red after the rollback.",
        [Dashboard + "rollback.YellowHealth"] = "The cluster is yellow after the rollback.",
        [Dashboard + "rollback.ReindexNotice"] = "Changes made since the index ",
        [Dashboard + "rollback.ReindexNoticeSuffix"] = " was built are missing: rebuild the index.",
        [Dashboard + "queue.AlreadyProcessing"] = "The queue is already being processed.",
        [Dashboard + "queue.Summary"] = "Claimed {0}, indexed {1}, deleted {2}, skipped {3}, failed {4}.",
        [Dashboard + "queue.RebuildRecommended"] = "A rebuild is recommended.",
        [Dashboard + "queue.ProcessFailed"] = "Processing the queue failed.",
        [Dashboard + "queue.RetryQueued"] = "The failed items are queued again.",
        [Dashboard + "stats.RefreshRequested"] = "The statistics refresh has started.",
        [Dashboard + "stats.RefreshFailed"] = "The statistics refresh failed.",
        [Dashboard + "stats.AlreadyRunning"] = "A statistics refresh is already running.",
        [Dashboard + "reconcile.Failed"] = "The reconcile failed.",
        [Dashboard + "reconcile.HealthNotGreen"] = "The reconcile runs only on a green cluster.",
        [Dashboard + "reconcile.Started"] = "The reconcile has started.",
        [Dashboard + "reconcile.AlreadyRunning"] = "A reconcile is already running.",
        [Dashboard + "dashboard.Rebuild.0"] = "Idle",
        [Dashboard + "dashboard.Rebuild.10"] = "Running",
        [Dashboard + "dashboard.Rebuild.20"] = "Succeeded",
        [Dashboard + "dashboard.Rebuild.30"] = "Failed",
        [Dashboard + "dashboard.Rebuild.40"] = "Cancelled",
        ["RebuildReason_0"] = "Idle",
        ["RebuildReason_10"] = "Running",
        ["RebuildReason_20"] = "Succeeded",
        ["RebuildReason_30"] = "Failed",
        ["RebuildReason_40"] = "Cancelled",
        ["Kind_0"] = "Product",
        ["Kind_10"] = "Category",
        ["Kind_20"] = "Manufacturer",
        ["Kind_30"] = "Specification attribute",
        ["Kind_40"] = "Specification attribute option",
        ["Kind_50"] = "Product tag",
        ["Kind_100"] = "Full rebuild",

        // synonyms, console, analyzer and golden set
        [Tools + "Synonyms.RuleRequired"] = "Enter a synonym rule.",
        [Tools + "Synonyms.Errors.RuleTooLong"] = "The rule may have at most {0} characters.",
        [Tools + "Synonyms.Errors.LanguageInvalid"] = "{0} is not valid.",
        [Tools + "Synonyms.Added"] = "The synonym rule was added.",
        [Tools + "Synonyms.NotFound"] = "The synonym rule was not found.",
        [Tools + "Synonyms.Deleted"] = "The synonym rule was deleted.",
        [Tools + "Synonyms.Updated"] = "The synonym rule was updated.",
        [Tools + "Synonyms.ImportEmpty"] = "There is nothing to import.",
        [Tools + "Synonyms.ImportSuccess"] = "The synonyms were imported.",
        [Tools + "Synonyms.Imported"] = "{0} synonym rules imported.",
        [Tools + "Analyze.TextRequired"] = "Enter a text to analyze.",
        [Tools + "Analyze.FieldOrAnalyzerRequired"] = "Choose a field or an analyzer.",
        [Tools + "GoldenSet.NotFound"] = "The golden query was not found.",
        [Tools + "GoldenSet.Deleted"] = "The golden query was deleted.",
        [Tools + "Errors.AddSynonym"] = "The synonym rule could not be added.",
        [Tools + "Errors.DeleteSynonym"] = "The synonym rule could not be deleted.",
        [Tools + "Errors.UpdateSynonym"] = "The synonym rule could not be updated.",
        [Tools + "Errors.ImportSynonyms"] = "The synonyms could not be imported.",
        [Tools + "Errors.ExportSynonyms"] = "The synonyms could not be exported.",
        [Tools + "Errors.DeleteGoldenQuery"] = "The golden query could not be deleted.",
        [Tools + "Errors.RunConsole"] = "The search console failed.",
        [Tools + "Errors.RunAnalyzer"] = "The analyzer failed.",
        [Tools + "Errors.RunGoldenSet"] = "The golden set failed.",

        // zero results, listing page types and sort options
        [Zendatra + "ZeroResults.Deleted"] = "{0} logged searches deleted.",
        [Zendatra + "ZeroResults.DeleteError"] = "The logged searches could not be deleted.",
        [Zendatra + "ListingPageType.10"] = "Category",
        [Zendatra + "ListingPageType.20"] = "Manufacturer",
        [Zendatra + "ListingPageType.30"] = "Vendor",
        [Zendatra + "ListingPageType.40"] = "Tag",
        [Zendatra + "ListingPageType.50"] = "Search",
        [Zendatra + "SortOptions.NoneSelected"] = "Select at least one sort option for the {0} page.",
        [Zendatra + "SortOptions.DefaultNotSelected"] = "The default sort of the {0} page must be one of its sort options.",
        [Zendatra + "SortOptions.0"] = "Position / relevance",
        [Zendatra + "SortOptions.15"] = "Date added",
        [Zendatra + "SortOptions.100"] = "Best sellers",
        [Zendatra + "SortOptions.101"] = "Top rated",
        [Zendatra + "SortOptions.102"] = "Most rated",
        [Zendatra + "SortOptions.103"] = "Brand: A to Z",
        [Zendatra + "SortOptions.104"] = "Brand: Z to A",

        // admin warnings
        [Warnings + "Warning"] = "Elasticsearch search",
        [Warnings + "Warning.Link"] = " Open the configuration page.",
        [Warnings + "warning.productServiceNotDecorated"] = "the product service ({0}) is not decorated by the plug-in; listings use the store's own search.",
        [Warnings + "warning.searchProviderWithoutStock"] = "the plug-in is set as the store's search provider.",
        [Warnings + "warning.engineNotConfigured"] = "the search engine is not configured.",
        [Warnings + "warning.circuitOpen"] = "the search engine failed repeatedly and is not asked for a while.",
        [Warnings + "warning.aliasNotServing"] = "the index is not serving; rebuild it.",
        [Warnings + "warning.rebuildRequired"] = "the index must be rebuilt (reason: {0}).",
        [Warnings + "warning.queueLag"] = "the oldest change in the queue waits for {0} minutes.",
        [Warnings + "warning.queueFailed"] = "{0} queue items failed.",
        [Warnings + "warning.taskMissing"] = "the schedule task \"{0}\" is missing.",
        [Warnings + "warning.taskDisabled"] = "the schedule task \"{0}\" is disabled.",
        [Warnings + "warning.taskLagging"] = "the schedule task \"{0}\" last succeeded at {1}.",

        // storefront
        [ElasticDefaults.LocalePrefix + "Notice.Relaxed"] = "No exact matches for \"{0}\". Showing similar results.",
        [ElasticDefaults.LocalePrefix + "DidYouMean"] = "No products were found. Did you mean \"{0}\"?",
        [ElasticDefaults.LocalePrefix + "Sort.Search.0"] = "Relevance",
        [ElasticDefaults.LocalePrefix + "Sort.Catalog.0"] = "Position",
        [ElasticDefaults.LocalePrefix + "Sort.15"] = "Date added",
        [ElasticDefaults.LocalePrefix + "Sort.100"] = "Best sellers",
        [ElasticDefaults.LocalePrefix + "Sort.101"] = "Top rated",
        [ElasticDefaults.LocalePrefix + "Sort.102"] = "Most rated",
        [ElasticDefaults.LocalePrefix + "Sort.103"] = "Brand: A to Z",
        [ElasticDefaults.LocalePrefix + "Sort.104"] = "Brand: Z to A",
        [SortEnum + "100"] = "Best sellers",
        [SortEnum + "101"] = "Top rated",
        [SortEnum + "102"] = "Most rated",
        [SortEnum + "103"] = "Brand: A to Z",
        [SortEnum + "104"] = "Brand: Z to A"
    };

    /// <summary>
    /// Installs the English texts in every language.
    /// </summary>
    public static async Task InstallAsync()
    {
        // The class is static and has no constructor injection, so the localization service comes
        // from the engine context when the method runs.
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        // The service takes a mutable dictionary, and Resources is exposed only as a read-only
        // one, so ToDictionary builds a fresh copy on each call. No language id is passed, so the
        // texts go to every language in one call. The static map itself is never handed out for
        // change.
        await localizationService.AddOrUpdateLocaleResourceAsync(Resources.ToDictionary(resource => resource.Key, resource => resource.Value));
    }

    /// <summary>
    /// Adds the texts that a language lacks (after an update, or in a language created later), keeping its translations.
    /// </summary>
    public static async Task UpdateAsync()
    {
        // Both services are resolved when the method runs, like in InstallAsync.
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        // The language service supplies the languages to check. Each language is filled separately
        // so that only the keys it lacks are written.
        var languageService = EngineContext.Current.Resolve<ILanguageService>();

        // In nopCommerce, passing true asks for hidden (unpublished) languages as well. A language
        // that is not yet published still gets its missing texts, so it is complete once it goes
        // live.
        foreach (var language in await languageService.GetAllLanguagesAsync(true))
        {
            // A new map is created for each language. Missing keys found for one language are
            // never written into another language that already has its own translation.
            var missing = new Dictionary<string, string>();
            // This makes one lookup per key for each language. The work grows with the number of
            // languages times the number of keys in Resources, and nothing is skipped for a
            // language that is already complete.
            foreach (var resource in Resources)
            {
                // With returnEmptyIfNotFound and an empty default, an absent key comes back as an
                // empty string instead of the key name. That makes absence testable with a simple
                // empty check. logIfNotFound false keeps the expected misses out of the log on
                // every update run.
                var text = await localizationService.GetResourceAsync(resource.Key, language.Id, logIfNotFound: false, defaultValue: string.Empty, returnEmptyIfNotFound: true);
                // An empty text counts as missing whether the key is absent or stored with an
                // empty value, so both get the English text. Any non-empty text, including an
                // English one from an earlier install, is left as it is.
                if (string.IsNullOrEmpty(text))
                    missing[resource.Key] = resource.Value;
            }

            // Nothing is written for a language with no gaps. Otherwise only the missing keys go
            // to the service, scoped to this language's id, so the language's existing
            // translations are not passed in and stay as they were.
            if (missing.Count > 0)
                await localizationService.AddOrUpdateLocaleResourceAsync(missing, language.Id);
        }
    }

    /// <summary>
    /// Removes every text of the plug-in in every language.
    /// </summary>
    public static async Task UnInstallAsync(string pluginName)
    {
        // The service is resolved here in the same way as in InstallAsync.
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        // The list of keys to delete is exactly Resources.Keys, taken once as a list because the
        // service takes a list of names. Any key added to the map is also removed on uninstall,
        // including the keys without a plug-in prefix such as those starting "Admin.Validation.",
        // "Common.", "Kind_", "RebuildReason_" and "Enums.". No language id is given, so the keys
        // go from every language.
        await localizationService.DeleteLocaleResourcesAsync(Resources.Keys.ToList());
    }
}
