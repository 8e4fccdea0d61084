/*
 * Holds the shared plumbing of the admin controller for the search provider's settings page: named
 * constants, the injected services and the private helpers that its actions rely on. The
 * constructor stores each dependency once in a readonly field. The helpers redirect back to the
 * Configure action, build a cancellation source per request, format dates, durations, numbers and
 * engine details for display, and check setting values against a version marker. The list helpers
 * split free text into normalized, de-duplicated comma-joined strings and collect each rejected
 * entry in a caller-supplied list.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using System.Globalization;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Models;
using MelveVo.Plugin.Search.Elastic.Services.Diagnostics;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using MelveVo.Plugin.Search.Elastic.Services.Query;
using MelveVo.Plugin.Search.Elastic.Services.Sorting;
using MelveVo.Plugin.Search.Elastic.Services.Sync;

using MelveVo.Plugin.Search.Elastic.Logger;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Search.Elastic.Controllers;

/// <summary>
/// Controller for the Elasticsearch provider's admin configuration page.
/// </summary>
public partial class ElasticSearchSettingsController : BaseAdminController
{
    #region Constants
    /// <summary>
    /// Razor view path; the leading "~/" makes it resolve from the application root instead of the
    /// controller's own view folders.
    /// </summary>
    private const string CONFIGURE_VIEW_PATH = "~/Plugins/MelveVo.ElasticSearch/Views/Configure.cshtml";
    private const string LOCALE_PREFIX = "Search.Elastic";

    /// <summary>SpeedFilters plugin name.</summary>
    private const string SPEED_FILTERS_LOCALE_PREFIX = "MelveVo.Plugin.Misc.SpeedFilters";

    // SpeedFilters setting keys.
    private const string SPEED_FILTERS_KEY_ENABLED = "speedfilterssettings.enablespeedfilters";
    /// <summary>
    /// Each key pairs a settings class name with a property name, lower-cased, with one key per
    /// page kind: search page, category, manufacturer and vendor.
    /// </summary>
    private const string SPEED_FILTERS_KEY_SEARCH = "speedfilterssettings.enablefiltersforsearchpage";
    private const string SPEED_FILTERS_KEY_CATEGORY = "speedfilterssettings.enablefiltersforcategory";
    private const string SPEED_FILTERS_KEY_MANUFACTURER = "speedfilterssettings.enablefiltersformanufacturer";
    private const string SPEED_FILTERS_KEY_VENDOR = "speedfilterssettings.enablefiltersforvendor";

    // Connection setting keys.
    private const string KEY_SERVER_URL = "elasticsettings.serverurl";
    /// <summary>
    /// The value stored under this key is an integer id, and the AUTH_TYPE_* constants below name
    /// 0, 1 and 2.
    /// </summary>
    private const string KEY_AUTH_TYPE = "elasticsettings.authenticationtypeid";
    private const string KEY_USERNAME = "elasticsettings.username";
    private const string KEY_PASSWORD = "elasticsettings.password";
    private const string KEY_API_KEY = "elasticsettings.apikey";

    // Authentication type values.
    private const int AUTH_TYPE_NONE = 0;
    private const int AUTH_TYPE_BASIC = 1;
    private const int AUTH_TYPE_API_KEY = 2;

    /// <summary>Name of the license tab.</summary>
    private const string TAB_LICENSE = "tab-elastic-license";

    /// <summary>
    /// Used by CreateRequestTimeout, so each call it guards gets at most 20 seconds.
    /// </summary>
    private const int REQUEST_TIMEOUT_SECONDS = 20;
    /// <summary>
    /// The default page size of 50 lies inside the upper bound of 100.
    /// </summary>
    private const int MAX_PAGE_SIZE = 100;
    private const int DEFAULT_PAGE_SIZE = 50;
    private const int DEFAULT_TOP_COUNT = 20;
    private const int MAX_LANGUAGE_CODE_LENGTH = 10;
    /// <summary>
    /// Upper bounds on text lengths and on how many golden queries, zero-result rows and batch
    /// items one request may handle.
    /// </summary>
    private const int MAX_SYNONYMS_LENGTH = 20000;
    private const int MAX_QUERY_LENGTH = 400;
    private const int MAX_GOLDEN_QUERIES = 2000;
    private const int MAX_ZERO_RESULTS = 2000;
    private const int MAX_BATCH_SIZE = 1000;
    #endregion

    #region Fields
    /// <summary>
    /// Every field is readonly and set only in the constructor, so its lifetime matches the
    /// lifetime the DI container gives the controller.
    /// </summary>
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly INotificationService _notificationService;
    private readonly ILocalizationService _localizationService;
    private readonly IEncryptionService _encryptionService;
    private readonly ILanguageService _languageService;
    private readonly IStoreService _storeService;
    private readonly ICustomerService _customerService;
    private readonly IPluginService _pluginService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly IProductService _productService;
    private readonly IWorkContext _workContext;
    private readonly CatalogSettings _catalogSettings;
    private readonly ElasticSearchSettings _settings;
    private readonly IEngineClient _engineClient;
    private readonly IIndexManager _indexManager;
    private readonly IRebuildService _rebuildService;
    private readonly IQueueWriter _queueWriter;
    private readonly IQueueProcessor _queueProcessor;
    private readonly IStatsService _statsService;
    private readonly IElasticStateStore _stateStore;
    private readonly IDocStateGuard _docStateGuard;
    private readonly IBackgroundJobRunner _backgroundJobRunner;
    private readonly ILocker _locker;
    private readonly ISynonymService _synonymService;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<MelveVo.Plugin.Search.Elastic.Domain.ElasticZeroResult> _zeroResultRepository;
    private readonly IRepository<MelveVo.Plugin.Search.Elastic.Domain.ElasticGoldenQuery> _goldenQueryRepository;
    private readonly SearchConsoleService _searchConsoleService;
    private readonly GoldenSetRunner _goldenSetRunner;
    private readonly ParityHarness _parityHarness;
    private readonly TestDataPlugin _testDataPlugin;
    /// <summary>
    /// The logger is reached only through LogMessageAsync below.
    /// </summary>
    private readonly ZENDATRALogger fnslogger;
    private readonly INopFileProvider _fileProvider;
    #endregion

    #region Ctor

    /// <summary>
    /// The DI container supplies every argument. No argument is null-checked, so a missing
    /// registration shows up as a resolution error or as a null field at first use.
    /// </summary>
    public ElasticSearchSettingsController(ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        INotificationService notificationService,
        ILocalizationService localizationService,
        IEncryptionService encryptionService,
        ILanguageService languageService,
        IStoreService storeService,
        ICustomerService customerService,
        IPluginService pluginService,
        IScheduleTaskService scheduleTaskService,
        IProductService productService,
        IWorkContext workContext,
        CatalogSettings catalogSettings,
        ElasticSearchSettings settings,
        IEngineClient engineClient,
        IIndexManager indexManager,
        IRebuildService rebuildService,
        IQueueWriter queueWriter,
        IQueueProcessor queueProcessor,
        IStatsService statsService,
        IElasticStateStore stateStore,
        IDocStateGuard docStateGuard,
        IBackgroundJobRunner backgroundJobRunner,
        ILocker locker,
        ISynonymService synonymService,
        IRepository<Product> productRepository,
        IRepository<MelveVo.Plugin.Search.Elastic.Domain.ElasticZeroResult> zeroResultRepository,
        IRepository<MelveVo.Plugin.Search.Elastic.Domain.ElasticGoldenQuery> goldenQueryRepository,
        SearchConsoleService searchConsoleService,
        GoldenSetRunner goldenSetRunner,
        ParityHarness parityHarness,
        TestDataPlugin testDataPlugin,
        ZENDATRALogger zendatraLogger,
        INopFileProvider fileProvider)
    {
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _notificationService = notificationService;
        _localizationService = localizationService;
        _encryptionService = encryptionService;
        _languageService = languageService;
        _storeService = storeService;
        _customerService = customerService;
        _pluginService = pluginService;
        _scheduleTaskService = scheduleTaskService;
        _productService = productService;
        _workContext = workContext;
        _catalogSettings = catalogSettings;
        _settings = settings;
        _engineClient = engineClient;
        _indexManager = indexManager;
        _rebuildService = rebuildService;
        _queueWriter = queueWriter;
        _queueProcessor = queueProcessor;
        _statsService = statsService;
        _stateStore = stateStore;
        _docStateGuard = docStateGuard;
        _backgroundJobRunner = backgroundJobRunner;
        _locker = locker;
        _synonymService = synonymService;
        _productRepository = productRepository;
        _zeroResultRepository = zeroResultRepository;
        _goldenQueryRepository = goldenQueryRepository;
        _searchConsoleService = searchConsoleService;
        _goldenSetRunner = goldenSetRunner;
        _parityHarness = parityHarness;
        _testDataPlugin = testDataPlugin;
        fnslogger = zendatraLogger;
        _fileProvider = fileProvider;
    }
    #endregion

    #region Utilities

    private async Task LogMessageAsync(string message)
    {
        // Awaited directly, so an exception thrown by the logger reaches the calling action.
        await fnslogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Gets a locale resource of the plugin.
    /// </summary>
    private Task<string> GetResourceName(string name)
    {
        // Prefix and name are joined with no separator, so the name must bring its own leading
        // dot: ".Title" gives "Search.Elastic.Title". The task is returned without awaiting it.
        return _localizationService.GetResourceAsync("Search.Elastic" + name);
    }

    private async Task<string> ZendatraTranslate(string name, params object[] args)
    {
        // Built the same way as GetResourceName with a different prefix, and the raw resource text
        // is returned.
        return await _localizationService.GetResourceAsync("Search.ZENDATRA" + name);

    }

    /// <summary>Redirects back to the settings page (Configure).</summary>
    private IActionResult RedirectToConfigure()
    {
        // No route values are passed, so the page opens on its default tab.
        return RedirectToAction("Configure");
    }

    /// <summary>
    /// Redirects to the settings page with the license tab selected.
    /// </summary>
    private IActionResult SavedToLicense()
    {
        // TAB_LICENSE travels as the tabNameToSelect route value, which becomes a query string
        // parameter on the redirect.
        return RedirectToAction("Configure", new { tabNameToSelect = TAB_LICENSE });
    }

    /// <summary>Whether a trimmed value starts with the prefix followed by the version 2 marker and carries more text.</summary>
    private static bool HasVersionPrefix(string value, string prefix)
    {
        // A blank value or an empty prefix is false, whatever the rest of the input is.
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrEmpty(prefix))
            return false;

        // The marker is the prefix followed by the digit 2 in invariant form, so the current
        // culture cannot change the digit.
        string marker = prefix + "" + 2.ToString(CultureInfo.InvariantCulture) + "";
        // The value is trimmed before the test, and the comparison is ordinal and case-sensitive.
        // The value must be strictly longer than the marker, so a value that is only the marker
        // returns false.
        value = value.Trim();
        return value.Length > marker.Length && value.StartsWith(marker, StringComparison.Ordinal);
    }

    /// <summary>Creates a token source that cancels when the request is aborted or the timeout passes.</summary>
    private CancellationTokenSource CreateRequestTimeout()
    {
        // The linked source cancels on whichever comes first: the client aborting the request or
        // the 20-second timer. The caller owns the source and must dispose it to release the timer
        // and the link.
        CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(HttpContext.RequestAborted);
        source.CancelAfter(TimeSpan.FromSeconds(REQUEST_TIMEOUT_SECONDS));
        return source;
    }

    private static string FormatDate(DateTime? value)
    {
        // Null and DateTime.MinValue both give an empty string, so MinValue counts as no date.
        if (!value.HasValue || value.Value == DateTime.MinValue)
            return string.Empty;

        return value.Value.ToString("", CultureInfo.InvariantCulture) + "";
    }

    private static string FormatDuration(TimeSpan duration)
    {
        // A negative span is clamped to zero, so the output never shows a minus sign.
        if (duration < TimeSpan.Zero)
            duration = TimeSpan.Zero;

        // The largest whole unit is shown with the next smaller one, and each part is truncated,
        // not rounded. 26.5 hours has TotalDays 1.10 and Hours 2, giving "1d 2h"; 90 minutes gives
        // "1h 30m".
        if (duration.TotalDays >= 1d)
            return string.Format(CultureInfo.InvariantCulture, "{0}d {1}h", (int)duration.TotalDays, duration.Hours);
        if (duration.TotalHours >= 1d)
            return string.Format(CultureInfo.InvariantCulture, "{0}h {1}m", (int)duration.TotalHours, duration.Minutes);
        if (duration.TotalMinutes >= 1d)
            return string.Format(CultureInfo.InvariantCulture, "{0}m {1}s", (int)duration.TotalMinutes, duration.Seconds);

        // Under one minute only whole seconds are shown, so 0.9 seconds prints as "0s".
        return string.Format(CultureInfo.InvariantCulture, "{0}s", (int)duration.TotalSeconds);
    }

    private static string FormatNumber(int value)
    {
        // Invariant culture adds no group separators, so 12345 prints as "12345" in every request
        // culture.
        return value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Display name of an engine family.</summary>
    private static string EngineFamilyName(EngineDistribution distribution) => distribution switch
    {
        EngineDistribution.Elasticsearch => distribution.ToString(),
        EngineDistribution.OpenSearch => distribution.ToString(),
        _ => ""
    };

    /// <summary>Describes a reachable engine by family, version, cluster name and build flavor.</summary>
    private static string DescribeEngine(EngineInfo? info)
    {
        // A null or unreachable engine gives an empty string, so there is nothing to display.
        if (info == null || !info.Reachable)
            return string.Empty;

        // Trim removes the stray space when the family name or the version is empty. For example,
        // Elasticsearch with version "8.11.0" gives "Elasticsearch 8.11.0", and a cluster name is
        // then appended after a space.
        string text = (EngineFamilyName(info.Distribution) + " " + (info.Version ?? string.Empty)).Trim();
        if (!string.IsNullOrEmpty(info.ClusterName))
            text = text + " " + info.ClusterName;
        if (!string.IsNullOrEmpty(info.BuildFlavor) && !info.BuildFlavor.Equals("", StringComparison.OrdinalIgnoreCase))
            text = text + " " + info.BuildFlavor;

        return text;
    }

    /// <summary>The 1-based position of an id in the list, or null when it is not there.</summary>
    private static int? PositionOf(IList<int> ids, int id)
    {
        // IndexOf finds the first match, so with duplicates the earliest position wins. In [7, 3,
        // 9], id 3 returns 2.
        int index = ids.IndexOf(id);
        if (index >= 0)
            return index + 1;

        return null;
    }

    /// <summary>
    /// True only for the brand ascending and brand descending sort ids.
    /// </summary>
    private static bool IsReservedSortId(int sortId) => sortId == ZendatraSortIds.BrandAsc || sortId == ZendatraSortIds.BrandDesc;

    private static bool HasReservedPrefix(string value)
    {
        return value.StartsWith("", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strips separators and whitespace from a fingerprint and lower-cases it; returns null when the
    /// result is not a valid fingerprint.
    /// </summary>
    private static string? NormalizeFingerprint(string value)
    {
        // Blank input returns an empty string, not null, so callers can tell a value that was not
        // given from one that fails validation.
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // Colons, hyphens and whitespace are removed before lower-casing, so "AB:CD-ef" becomes
        // "abcdef". FingerprintRegex alone then decides whether the result is accepted.
        string normalized = new string(value.Where(c => c != ':' && c != '-' && !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
        if (!FingerprintRegex.IsMatch(normalized))
            return null;

        return normalized;
    }

    /// <summary>Parses a list of language codes, collecting the invalid entries.</summary>
    private static string NormalizeLanguageCodes(string value, IList<string> invalid)
    {
        var codes = new List<string>();
        // Blank input returns early and leaves the invalid list untouched.
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // Commas, semicolons, spaces, tabs and line breaks all separate entries. Empty pieces are
        // dropped, so ",,en" yields a single entry.
        foreach (string part in value.Split(new[] { ',', ';', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string code = part.Trim().ToLowerInvariant();
            // Trim also removes Unicode whitespace that is not in the separator list, such as a
            // non-breaking space, so a piece can end up empty here.
            if (code.Length == 0)
                continue;

            // A code longer than 10 characters or holding any non-letter is rejected in its
            // lower-cased form. Repeated codes are kept once, in first-seen order. "EN,
            // de;en,pt-BR" returns "en,de" and adds "pt-br" to invalid.
            if (code.Length > MAX_LANGUAGE_CODE_LENGTH || !code.All(char.IsLetter))
                invalid.Add(code);
            else if (!codes.Contains(code))
                codes.Add(code);
        }

        // The result is joined with bare commas, with no spaces, ready to be stored as a single
        // setting value.
        return string.Join(",", codes);
    }

    /// <summary>Parses a list of positive ids, collecting the invalid entries.</summary>
    private static string NormalizeIdList(string value, IList<string> invalid)
    {
        var ids = new List<int>();
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        foreach (string part in value.Split(new[] { ',', ';', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Entries are parsed with the invariant culture and must be above zero. "+5" becomes
            // 5, while "0", "-1", "abc" and values that overflow int are rejected as their trimmed
            // text.
            if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) && id > 0)
            {
                if (!ids.Contains(id))
                    ids.Add(id);
            }
            else
            {
                invalid.Add(part.Trim());
            }
        }

        // Ids are written back through FormatNumber in first-seen order. "3, 7;3 x -1" returns
        // "3,7" and adds "x" and "-1" to invalid.
        return string.Join(",", ids.Select(FormatNumber));
    }

    #endregion
}
