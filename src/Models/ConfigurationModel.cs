/*
 * Holds the whole admin page state for the Elasticsearch search plugin as one flat record. It
 * covers connection and credential settings, ranking boosts and stage switches, sort defaults,
 * synonym and golden-query rows, engine, index, rebuild and queue status, console and analyze
 * inputs with their results, and licence fields. The record has no methods and no validation
 * beyond attributes: every member is a public get/set auto-property, and labels come from locale
 * resource keys through NopResourceDisplayName. Each chosen integer or string usually sits next to
 * a SelectListItem list that offers its choices, and ISettingsModel supplies the
 * ActiveStoreScopeConfiguration member.
 */
using MelveVo.Plugin.Search.Elastic.Services.Diagnostics;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Data;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Search.Elastic.Models;

/// <summary>
/// Configuration / status / console / tools model for the Elasticsearch search plugin.
/// </summary>
public record ConfigurationModel : BaseNopModel, ISettingsModel
{
    #region Properties

    /// <summary>
    /// Required by ISettingsModel. In nopCommerce it carries the store whose settings are being
    /// edited, with 0 conventionally meaning all stores.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    /// <summary>
    /// A plain flag with no coupling to the connection fields below, so it can be true while
    /// ServerUrls and CloudId are both empty.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Enabled")]
    public bool Enabled { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.AutoRebuild")]
    public bool AutoRebuild { get; set; }

    /// <summary>
    /// No range attribute is applied, so zero or negative input binds unchanged and any limit must
    /// be checked by whoever reads it.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.MassChangeRebuildThreshold")]
    public int MassChangeRebuildThreshold { get; set; }

    /// <summary>
    /// One string rather than a list; the record does no splitting or URL validation, so the raw
    /// text is stored exactly as posted after trimming.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.ServerUrls")]
    public string ServerUrls { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.CloudId")]
    public string CloudId { get; set; }

    /// <summary>
    /// Bound from the selected option of AvailableAuthTypes, so every option Value must parse as an
    /// int or binding records a model-state error and leaves 0.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.AuthTypeId")]
    public int AuthTypeId { get; set; }

    /// <summary>
    /// Starts as an empty list so enumerating it never meets null. A select posts only its chosen
    /// value, so after a form post this list is empty again and must be refilled before the view is
    /// rendered.
    /// </summary>
    public IList<SelectListItem> AvailableAuthTypes { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.UserName")]
    public string UserName { get; set; }

    /// <summary>
    /// DataType.Password makes editor templates render a masked input. NoTrim exempts the value
    /// from nopCommerce's string trimming, so a password with leading or trailing spaces arrives
    /// intact.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Password")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string Password { get; set; }
    /// <summary>
    /// Unlabelled and independent of Password; the record does not derive it from whether Password
    /// is empty.
    /// </summary>
    public bool HasPassword { get; set; }

    /// <summary>
    /// Nothing here ties this flag to Password or HasPassword, so a post may carry both a new
    /// Password and ClearPassword set to true.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.ClearPassword")]
    public bool ClearPassword { get; set; }

    /// <summary>
    /// Masked like Password but without NoTrim, so surrounding whitespace in a pasted key is
    /// stripped during binding.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.ApiKey")]
    [DataType(DataType.Password)]
    public string ApiKey { get; set; }
    public bool HasApiKey { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.ClearApiKey")]
    public bool ClearApiKey { get; set; }

    /// <summary>
    /// Free text with no format check here; any normalisation of the fingerprint's separators or
    /// case happens outside this record.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.CertificateFingerprint")]
    public string CertificateFingerprint { get; set; }

    /// <summary>
    /// Holds whatever PEM text is posted, possibly multi-line, with no parsing or certificate
    /// validation at this level.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.CaCertificatePem")]
    public string CaCertificatePem { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.IndexPrefix")]
    public string IndexPrefix { get; set; }

    /// <summary>
    /// The three timeouts are unconstrained ints, so 0 or negative values pass binding unchanged.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.SearchTimeoutMs")]
    public int SearchTimeoutMs { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.AutocompleteTimeoutMs")]
    public int AutocompleteTimeoutMs { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.BulkTimeoutMs")]
    public int BulkTimeoutMs { get; set; }

    /// <summary>
    /// These three flags have no resource label, which marks them as read-only status values rather
    /// than editable settings.
    /// </summary>
    public bool OfficialPluginInstalled { get; set; }

    public bool OfficialPluginActive { get; set; }

    public bool OfficialSettingsFound { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.ScopeId")]
    public int ScopeId { get; set; }

    /// <summary>
    /// Same pattern as AvailableAuthTypes: ScopeId is bound from the chosen item's integer Value.
    /// </summary>
    public IList<SelectListItem> AvailableScopes { get; set; } = new List<SelectListItem>();

    /// <summary>
    /// Unbounded ints; a value of 0 is accepted as posted.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.MaxPageSize")]
    public int MaxPageSize { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.MaxProviderResults")]
    public int MaxProviderResults { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.AutocompleteShowSku")]
    public bool AutocompleteShowSku { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.AutocompleteShowPrice")]
    public bool AutocompleteShowPrice { get; set; }

    /// <summary>
    /// A free string with no check against any list of known zones.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.FacetsWidgetZone")]
    public string FacetsWidgetZone { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.MaxFacetValues")]
    public int MaxFacetValues { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.IsActiveSearchProvider")]
    public bool IsActiveSearchProvider { get; set; }

    /// <summary>
    /// Status text without a label; it is not compared with anything inside this record, so
    /// IsActiveSearchProvider is set separately rather than derived from it.
    /// </summary>
    public string ActiveSearchProviderSystemName { get; set; }

    public bool UseStandardSearchWhenProviderThrows { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.DescriptionSearchModeId")]
    public int DescriptionSearchModeId { get; set; }

    /// <summary>
    /// Source of DescriptionSearchModeId's options, refilled on each render like the other
    /// SelectListItem lists.
    /// </summary>
    public IList<SelectListItem> AvailableDescriptionSearchModes { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.SearchMetaKeywords")]
    public bool SearchMetaKeywords { get; set; }

    /// <summary>
    /// The boosts and weights are non-nullable decimals with no range limits, so negative values
    /// bind as given. A blank or unparsable entry becomes a model-state error instead of a value.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.NameBoost")]
    public decimal NameBoost { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.BrandBoost")]
    public decimal BrandBoost { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.CategoryBoost")]
    public decimal CategoryBoost { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.TagBoost")]
    public decimal TagBoost { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.SpecBoost")]
    public decimal SpecBoost { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.KeywordBoost")]
    public decimal KeywordBoost { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.VariantBoost")]
    public decimal VariantBoost { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.ShortDescriptionBoost")]
    public decimal ShortDescriptionBoost { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.FullDescriptionBoost")]
    public decimal FullDescriptionBoost { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.PopularityWeight")]
    public decimal PopularityWeight { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.InStockBoost")]
    public decimal InStockBoost { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.MaxBusinessBoost")]
    public decimal MaxBusinessBoost { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.EnableFuzzyStage")]
    public bool EnableFuzzyStage { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.EnableRelaxedStage")]
    public bool EnableRelaxedStage { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.EnableInfixStage")]
    public bool EnableInfixStage { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.EnableDidYouMean")]
    public bool EnableDidYouMean { get; set; }

    /// <summary>
    /// Kept as one raw string; the record does not tokenise it.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.UnitTokens")]
    public string UnitTokens { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.ExactCodeRedirect")]
    public bool ExactCodeRedirect { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.LogZeroResults")]
    public bool LogZeroResults { get; set; }

    /// <summary>
    /// Existing synonym rows. The NewSynonym fields below are a separate single-row input, not an
    /// element of this list.
    /// </summary>
    public IList<SynonymRowModel> Synonyms { get; set; } = new List<SynonymRowModel>();

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.NewSynonymRule")]
    public string NewSynonymRule { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.NewSynonymLanguageId")]
    public int NewSynonymLanguageId { get; set; }

    public IList<SelectListItem> AvailableSynonymLanguages { get; set; } = new List<SelectListItem>();

    /// <summary>
    /// Raw bulk text, stored unparsed and unrelated to Synonyms until other code processes it.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.SynonymsImportText")]
    public string SynonymsImportText { get; set; }

    public IList<SortOptionRowModel> SortOptions { get; set; } = new List<SortOptionRowModel>();

    /// <summary>
    /// One option list that the five DefaultSort integers below all draw from, since none of them
    /// has a list of its own.
    /// </summary>
    public IList<SelectListItem> AvailableSorts { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.SearchDefaultSort")]
    public int SearchDefaultSort { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.CategoryDefaultSort")]
    public int CategoryDefaultSort { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.ManufacturerDefaultSort")]
    public int ManufacturerDefaultSort { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.VendorDefaultSort")]
    public int VendorDefaultSort { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.TagDefaultSort")]
    public int TagDefaultSort { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.OutOfStockLast")]
    public bool OutOfStockLast { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.NewestDateSourceId")]
    public int NewestDateSourceId { get; set; }

    /// <summary>
    /// Options for NewestDateSourceId, bound by integer Value like the other selectors.
    /// </summary>
    public IList<SelectListItem> AvailableNewestDateSources { get; set; } = new List<SelectListItem>();

    /// <summary>
    /// Plain ints with no check that the half-life and window values are positive or consistent
    /// with each other.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.BestSellersHalfLifeDays")]
    public int BestSellersHalfLifeDays { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.BestSellersWindowDays")]
    public int BestSellersWindowDays { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.BestSellersCountPending")]
    public bool BestSellersCountPending { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.PerStoreStats")]
    public bool PerStoreStats { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.StatsReadyMinUnits")]
    public int StatsReadyMinUnits { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.StatsReadyMinProducts")]
    public int StatsReadyMinProducts { get; set; }

    /// <summary>
    /// Decimal with no bounds, paired with the integer RatingMinReviews threshold that follows.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.RatingPrior")]
    public decimal RatingPrior { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.RatingMinReviews")]
    public int RatingMinReviews { get; set; }

    /// <summary>
    /// StatsReady, RatingMean and LastStatsRun are status output; the mean and last run are
    /// strings, so any number or date formatting is done before assignment.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.StatsReady")]
    public bool StatsReady { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.RatingMean")]
    public string RatingMean { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.LastStatsRun")]
    public string LastStatsRun { get; set; }

    // Engine status
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.EngineConfigured")]
    public bool EngineConfigured { get; set; }

    /// <summary>
    /// Reachable, supported and configured are three separate flags, and the record enforces no
    /// order between them.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.EngineReachable")]
    public bool EngineReachable { get; set; }

    public bool EngineSupported { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.EngineDescription")]
    public string EngineDescription { get; set; }

    /// <summary>
    /// Unlabelled free-text detail shown beside the engine flags.
    /// </summary>
    public string EngineMessage { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.CircuitOpen")]
    public bool CircuitOpen { get; set; }

    // Index status
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.AliasName")]
    public string AliasName { get; set; }

    /// <summary>
    /// Independent of AliasName: AliasName may hold a name while AliasExists is false.
    /// </summary>
    public bool AliasExists { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.IsServing")]
    public bool IsServing { get; set; }

    /// <summary>
    /// A stored result, not computed from IndexMappingVersion and PluginMappingVersion, so nothing
    /// here keeps it consistent with those two ints.
    /// </summary>
    public bool MappingVersionMatches { get; set; }

    public bool SiteMatches { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.ServingIndex")]
    public string ServingIndex { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.PreviousIndex")]
    public string PreviousIndex { get; set; }

    /// <summary>
    /// Set independently of PreviousIndex; the record does not infer rollback ability from a
    /// non-empty previous index.
    /// </summary>
    public bool CanRollback { get; set; }

    /// <summary>
    /// A long, while EligibleProductCount is an int, so comparing them widens the int.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.DocumentCount")]
    public long DocumentCount { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.EligibleProductCount")]
    public int EligibleProductCount { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.MappingVersion")]
    public int IndexMappingVersion { get; set; }

    /// <summary>
    /// Unlabelled counterpart of IndexMappingVersion, which is shown under the MappingVersion
    /// resource key.
    /// </summary>
    public int PluginMappingVersion { get; set; }

    public string IndexPluginVersion { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.IndexSiteUrl")]
    public string IndexSiteUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.IndexCreatedOn")]
    public string IndexCreatedOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.IndexLanguages")]
    public string IndexLanguages { get; set; }

    /// <summary>
    /// Starts empty so the list can be appended to or enumerated without a null check.
    /// </summary>
    public IList<string> IndexMessages { get; set; } = new List<string>();

    // Rebuild
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.RebuildRequired")]
    public bool RebuildRequired { get; set; }

    /// <summary>
    /// Unlabelled text that accompanies RebuildRequired; the record does not require it to be set
    /// when the flag is true.
    /// </summary>
    public string RebuildRequiredReason { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.Rebuild")]
    public string RebuildStatusText { get; set; }

    /// <summary>
    /// Progress fields are stored separately. RebuildPercent is not derived from RebuildProcessed
    /// and RebuildTotal here, so no division by a zero total happens in this record.
    /// </summary>
    public bool RebuildRunning { get; set; }

    public int RebuildProcessed { get; set; }

    public int RebuildTotal { get; set; }

    public int RebuildFailed { get; set; }

    public int RebuildPercent { get; set; }

    public string RebuildMessage { get; set; }

    public string RebuildReason { get; set; }

    public string RebuildIndexName { get; set; }

    /// <summary>
    /// Start and finish times are preformatted strings, not DateTime values.
    /// </summary>
    public string RebuildStartedOn { get; set; }

    public string RebuildFinishedOn { get; set; }

    // Queue
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.QueuePending")]
    public int QueuePending { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.QueueFailed")]
    public int QueueFailed { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.QueueOldestAge")]
    public string QueueOldestAge { get; set; }

    /// <summary>
    /// A flag kept apart from QueueOldestAge, which is text, so lag is not recomputed from the age
    /// here.
    /// </summary>
    public bool QueueLagging { get; set; }

    /// <summary>
    /// Starts empty so the failed items can be enumerated without a null check.
    /// </summary>
    public IList<FailedQueueItemModel> FailedItems { get; set; } = new List<FailedQueueItemModel>();

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.LastQueueRun")]
    public string LastQueueRun { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.LastReconcile")]
    public string LastReconcile { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.Watermark")]
    public string Watermark { get; set; }

    /// <summary>
    /// Starts empty so the task status rows can be enumerated without a null check.
    /// </summary>
    public IList<ScheduleTaskStatusModel> ScheduleTasks { get; set; } = new List<ScheduleTaskStatusModel>();

    // Product service diagnostics
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.Status.ProductService")]
    public bool ProductServiceIsDecorated { get; set; }

    /// <summary>
    /// The product service type names are plain strings kept beside ProductServiceIsDecorated,
    /// which is stored rather than derived from them.
    /// </summary>
    public string ProductServiceTypeName { get; set; }

    public string InnerProductServiceTypeName { get; set; }

    /// <summary>
    /// Starts empty so load errors can be listed without a null check.
    /// </summary>
    public IList<string> LoadErrors { get; set; } = new List<string>();

    // Console
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.ConsoleQuery")]
    public string ConsoleQuery { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.ConsolePageTypeId")]
    public int ConsolePageTypeId { get; set; }

    /// <summary>
    /// Options for ConsolePageTypeId. ConsoleEntityId is a plain int with no list, entered
    /// directly.
    /// </summary>
    public IList<SelectListItem> AvailablePageTypes { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.ConsoleEntityId")]
    public int ConsoleEntityId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.ConsoleSortId")]
    public int ConsoleSortId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.ConsoleStoreId")]
    public int ConsoleStoreId { get; set; }

    /// <summary>
    /// Option lists for ConsoleStoreId and ConsoleLanguageId, bound by integer Value.
    /// </summary>
    public IList<SelectListItem> AvailableStores { get; set; } = new List<SelectListItem>();

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.ConsoleLanguageId")]
    public int ConsoleLanguageId { get; set; }

    public IList<SelectListItem> AvailableLanguages { get; set; } = new List<SelectListItem>();

    /// <summary>
    /// Binds from every posted value under this name. When no role is selected, the initializer
    /// leaves an empty list rather than null.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.ConsoleRoleIds")]
    public IList<int> ConsoleRoleIds { get; set; } = new List<int>();

    public IList<SelectListItem> AvailableCustomerRoles { get; set; } = new List<SelectListItem>();

    /// <summary>
    /// No initializer, so it stays null until a console run assigns a result.
    /// </summary>
    public ConsoleResult ConsoleResult { get; set; }

    // Analyze
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.AnalyzeText")]
    public string AnalyzeText { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.AnalyzeField")]
    public string AnalyzeField { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.AnalyzeAnalyzer")]
    public string AnalyzeAnalyzer { get; set; }

    /// <summary>
    /// Plain strings, unlike the SelectListItem lists, so each entry carries no separate display
    /// text or selected flag.
    /// </summary>
    public IList<string> AvailableAnalyzeFields { get; set; } = new List<string>();

    public IList<string> AvailableAnalyzers { get; set; } = new List<string>();

    /// <summary>
    /// Null until an analyze run assigns a result.
    /// </summary>
    public AnalyzeResult AnalyzeResult { get; set; }

    // Golden queries
    public IList<GoldenQueryRowModel> GoldenQueries { get; set; } = new List<GoldenQueryRowModel>();

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.NewGoldenQuery")]
    public string NewGoldenQuery { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.NewGoldenStoreId")]
    public int NewGoldenStoreId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.NewGoldenLanguageId")]
    public int NewGoldenLanguageId { get; set; }

    /// <summary>
    /// Expected product ids are kept as raw text; this record does no splitting or id parsing.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.NewGoldenExpectedIds")]
    public string NewGoldenExpectedIds { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.NewGoldenNotes")]
    public string NewGoldenNotes { get; set; }

    /// <summary>
    /// Both reports have no initializer and stay null until assigned.
    /// </summary>
    public GoldenSetReport GoldenReport { get; set; }

    public ParityReport ParityReport { get; set; }

    /// <summary>
    /// Starts empty so zero-result rows can be listed without a null check.
    /// </summary>
    public IList<ZeroResultRowModel> ZeroResults { get; set; } = new List<ZeroResultRowModel>();

    /// <summary>
    /// The lower-case name appears in both the property and its resource key. Model binding matches
    /// form field names case-insensitively, so posted fields still bind to it.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.StoreUrl")]
    public string StoreUrl { get; set; }

    /// <summary>
    /// Unconstrained string with no format check at this level.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Search.Elastic.SerialNumber")]
    public string SerialNumber { get; set; }

    public LicenseStatus LicenseStatus { get; set; }

    /// <summary>
    /// A preformatted string rather than a date, so no date arithmetic is possible on it without
    /// parsing.
    /// </summary>
    public string TrialPeriodEnd { get; set; }
    #endregion
}
