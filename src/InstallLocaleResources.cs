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
    private const string Admin = ElasticDefaults.AdminLocalePrefix;
    private const string Status = Admin + "Status.";
    private const string Diagnostics = Admin + "Diagnostics.";
    private const string GoldenQueries = Admin + "GoldenQueries.";
    private const string Sync = Admin + "Sync.";
    private const string Warnings = "Plugins.Field.Search.Elastic.";
    private const string Validation = "Plugins.Search.Elastic.";
    private const string Dashboard = "elasticsearch.";
    private const string Tools = "ZENDATRA_SearchElastic.";
    private const string Zendatra = "Zendatra.Elastic.";
    private const string Storefront = ElasticDefaults.LocalePrefix;
    private const string SortEnum = "Enums.Nop.Core.Domain.Catalog.ProductSortingEnum.";

    /// <summary>
    /// Every resource key the plug-in reads, with its English text.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Resources { get; } = new Dictionary<string, string>
    {
        // configuration page labels
        [Admin + "Enabled"] = "Enabled",
        [Admin + "AutoRebuild"] = "Rebuild automatically",
        [Admin + "MassChangeRebuildThreshold"] = "Mass-change rebuild threshold",
        [Admin + "ServerUrls"] = "Server URLs",
        [Admin + "CloudId"] = "Cloud ID",
        [Admin + "AuthTypeId"] = "Authentication",
        [Admin + "UserName"] = "User name",
        [Admin + "Password"] = "Password",
        [Admin + "ClearPassword"] = "Clear the password",
        [Admin + "ApiKey"] = "API key",
        [Admin + "ClearApiKey"] = "Clear the API key",
        [Admin + "CertificateFingerprint"] = "Certificate fingerprint (SHA-256)",
        [Admin + "CaCertificatePem"] = "CA certificate (PEM)",
        [Admin + "IndexPrefix"] = "Index prefix",
        [Admin + "SearchTimeoutMs"] = "Search timeout (ms)",
        [Admin + "AutocompleteTimeoutMs"] = "Autocomplete timeout (ms)",
        [Admin + "BulkTimeoutMs"] = "Bulk indexing timeout (ms)",
        [Admin + "ScopeId"] = "Scope",
        [Admin + "MaxPageSize"] = "Maximum page size",
        [Admin + "MaxProviderResults"] = "Maximum search provider results",
        [Admin + "AutocompleteShowSku"] = "Show SKU in the search box",
        [Admin + "AutocompleteShowPrice"] = "Show price in the search box",
        [Admin + "FacetsWidgetZone"] = "Facets widget zone",
        [Admin + "MaxFacetValues"] = "Maximum facet values",
        [Admin + "DescriptionSearchModeId"] = "Search in descriptions",
        [Admin + "SearchMetaKeywords"] = "Search meta keywords",
        [Admin + "NameBoost"] = "Name boost",
        [Admin + "BrandBoost"] = "Brand boost",
        [Admin + "CategoryBoost"] = "Category boost",
        [Admin + "TagBoost"] = "Tag boost",
        [Admin + "SpecBoost"] = "Specification boost",
        [Admin + "KeywordBoost"] = "Keyword boost",
        [Admin + "VariantBoost"] = "Variant boost",
        [Admin + "ShortDescriptionBoost"] = "Short description boost",
        [Admin + "FullDescriptionBoost"] = "Full description boost",
        [Admin + "PopularityWeight"] = "Popularity weight",
        [Admin + "InStockBoost"] = "In-stock boost",
        [Admin + "MaxBusinessBoost"] = "Maximum business boost",
        [Admin + "EnableFuzzyStage"] = "Fuzzy stage",
        [Admin + "EnableRelaxedStage"] = "Relaxed stage",
        [Admin + "EnableInfixStage"] = "Infix stage",
        [Admin + "EnableDidYouMean"] = "\"Did you mean\" suggestions",
        [Admin + "UnitTokens"] = "Unit tokens",
        [Admin + "ExactCodeRedirect"] = "Redirect on an exact code match",
        [Admin + "LogZeroResults"] = "Log searches without results",
        [Admin + "NewSynonymRule"] = "Synonym rule",
        [Admin + "NewSynonymLanguageId"] = "Language",
        [Admin + "SynonymsImportText"] = "Synonyms to import (CSV)",
        [Admin + "SearchDefaultSort"] = "Default sort on the search page",
        [Admin + "CategoryDefaultSort"] = "Default sort on category pages",
        [Admin + "ManufacturerDefaultSort"] = "Default sort on manufacturer pages",
        [Admin + "VendorDefaultSort"] = "Default sort on vendor pages",
        [Admin + "TagDefaultSort"] = "Default sort on tag pages",
        [Admin + "OutOfStockLast"] = "Out-of-stock products last",
        [Admin + "NewestDateSourceId"] = "Date of the newest sort",
        [Admin + "BestSellersHalfLifeDays"] = "Best sellers half-life (days)",
        [Admin + "BestSellersWindowDays"] = "Best sellers window (days)",
        [Admin + "BestSellersCountPending"] = "Count pending orders as sales",
        [Admin + "PerStoreStats"] = "Statistics per store",
        [Admin + "StatsReadyMinUnits"] = "Units sold before statistics are used",
        [Admin + "StatsReadyMinProducts"] = "Products sold before statistics are used",
        [Admin + "RatingPrior"] = "Rating prior",
        [Admin + "RatingMinReviews"] = "Minimum reviews for a rating",
        [Admin + "ConsoleQuery"] = "Query",
        [Admin + "ConsolePageTypeId"] = "Page type",
        [Admin + "ConsoleEntityId"] = "Entity ID",
        [Admin + "ConsoleSortId"] = "Sort",
        [Admin + "ConsoleStoreId"] = "Store",
        [Admin + "ConsoleLanguageId"] = "Language",
        [Admin + "ConsoleRoleIds"] = "Customer roles",
        [Admin + "AnalyzeText"] = "Text to analyze",
        [Admin + "AnalyzeField"] = "Field",
        [Admin + "AnalyzeAnalyzer"] = "Analyzer",
        [Admin + "NewGoldenQuery"] = "Query",
        [Admin + "NewGoldenStoreId"] = "Store",
        [Admin + "NewGoldenLanguageId"] = "Language",
        [Admin + "NewGoldenExpectedIds"] = "Expected product IDs",
        [Admin + "NewGoldenNotes"] = "Notes",
        [Admin + "showDebugInfo"] = "Write the debug log",
        [Admin + "StoreUrl"] = "Store URL",
        [Admin + "SerialNumber"] = "Serial number",
        [Admin + "Saved"] = "The settings were saved.",
        [Admin + "Page.Title"] = "Search engine",
        [Admin + "Page.Status"] = "Status",
        [Admin + "Page.Rebuild"] = "Rebuild the index",
        [Admin + "Page.CancelRebuild"] = "Cancel the rebuild",
        [Admin + "Page.Rollback"] = "Roll back to the previous index",
        [Admin + "Page.ProcessQueue"] = "Process the queue now",
        [Admin + "Page.RetryFailed"] = "Retry the failed items",
        [Admin + "Page.RefreshStats"] = "Refresh the statistics",
        [Admin + "Page.Reconcile"] = "Reconcile now",
        [Admin + "Page.Enable"] = "Enable the plug-in",
        [Admin + "Page.Disable"] = "Disable the plug-in",
        [Admin + "Page.RebuildStatus"] = "Rebuild status (JSON)",
        [Admin + "Page.Settings"] = "Settings",
        [Admin + "Page.SortOptions"] = "Sort options and their positions",
        [Admin + "Page.SortOptions.Search"] = "Search",
        [Admin + "Page.SortOptions.Category"] = "Category",
        [Admin + "Page.SortOptions.Manufacturer"] = "Manufacturer",
        [Admin + "Page.SortOptions.Vendor"] = "Vendor",
        [Admin + "Page.SortOptions.Tag"] = "Tag",
        [Admin + "Page.Save"] = "Save",
        [Admin + "Page.Synonyms"] = "Synonyms",
        [Admin + "Page.Toggle"] = "Enable or disable",
        [Admin + "Page.Delete"] = "Delete",
        [Admin + "Page.Add"] = "Add",
        [Admin + "Page.Import"] = "Import",
        [Admin + "Page.Export"] = "Export",
        [Admin + "Page.Console"] = "Search console",
        [Admin + "Page.Run"] = "Run",
        [Admin + "Page.Analyze"] = "Analyzer",
        [Admin + "Page.GoldenQueries"] = "Golden queries",
        [Admin + "Page.RunParity"] = "Compare with the store's own search",
        [Admin + "Page.ZeroResults"] = "Searches without results",
        [Admin + "Page.ClearZeroResults"] = "Clear the list",
        [Admin + "Page.DebugLog"] = "Debug log",
        [Admin + "Page.GetLogFile"] = "Download the log",
        [Admin + "Page.ClearLogFile"] = "Clear the log",
        [Admin + "Page.License"] = "Licence",
        [Admin + "Page.LicenseStatus"] = "Licence status",
        [Admin + "Page.TrialPeriodEnd"] = "Trial ends",
        [Admin + "Page.ExtendTrial"] = "Extend the trial",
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
        [Storefront + "Notice.Relaxed"] = "No exact matches for \"{0}\". Showing similar results.",
        [Storefront + "DidYouMean"] = "No products were found. Did you mean \"{0}\"?",
        [Storefront + "Sort.Search.0"] = "Relevance",
        [Storefront + "Sort.Catalog.0"] = "Position",
        [Storefront + "Sort.15"] = "Date added",
        [Storefront + "Sort.100"] = "Best sellers",
        [Storefront + "Sort.101"] = "Top rated",
        [Storefront + "Sort.102"] = "Most rated",
        [Storefront + "Sort.103"] = "Brand: A to Z",
        [Storefront + "Sort.104"] = "Brand: Z to A",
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
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        await localizationService.AddOrUpdateLocaleResourceAsync(Resources.ToDictionary(resource => resource.Key, resource => resource.Value));
    }

    /// <summary>
    /// Adds the texts that a language lacks (after an update, or in a language created later), keeping its translations.
    /// </summary>
    public static async Task UpdateAsync()
    {
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        var languageService = EngineContext.Current.Resolve<ILanguageService>();

        foreach (var language in await languageService.GetAllLanguagesAsync(true))
        {
            var missing = new Dictionary<string, string>();
            foreach (var resource in Resources)
            {
                var text = await localizationService.GetResourceAsync(resource.Key, language.Id, logIfNotFound: false, defaultValue: string.Empty, returnEmptyIfNotFound: true);
                if (string.IsNullOrEmpty(text))
                    missing[resource.Key] = resource.Value;
            }

            if (missing.Count > 0)
                await localizationService.AddOrUpdateLocaleResourceAsync(missing, language.Id);
        }
    }

    /// <summary>
    /// Removes every text of the plug-in in every language.
    /// </summary>
    public static async Task UnInstallAsync(string pluginName)
    {
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        await localizationService.DeleteLocaleResourcesAsync(Resources.Keys.ToList());
    }
}
