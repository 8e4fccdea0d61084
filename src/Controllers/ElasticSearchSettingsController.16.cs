using System.Text.RegularExpressions;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Models;
using MelveVo.Plugin.Search.Elastic.Services.Diagnostics;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using MelveVo.Plugin.Search.Elastic.Services.Query;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Search.Elastic.Controllers;

/// <summary>
/// The names under which the other pieces of this controller call its fields and helpers,
/// each pointing at the one declared in the constructor or at the fullest helper.
/// </summary>
public partial class ElasticSearchSettingsController : BaseAdminController
{
    #region Field names

    private IBackgroundJobRunner _jobRunner => _backgroundJobRunner;
    private IBackgroundJobRunner _schedulerRunner => _backgroundJobRunner;
    private IQueueWriter _queue => _queueWriter;
    private IEngineClient _engineService => _engineClient;
    private IEngineClient _elasticClient => _engineClient;
    private IEngineClient _client => _engineClient;
    private IEngineClient aw => _engineClient;
    private IIndexManager _index => _indexManager;
    private IIndexManager aliasNameProvider => _indexManager;
    private IIndexManager _servingStatusService => _indexManager;
    private IIndexManager ax => _indexManager;
    private IRebuildService ay => _rebuildService;
    private ISynonymService bg => _synonymService;
    private ISynonymService synonymService => _synonymService;
    private ILanguageService gma => _languageService;
    private ILanguageService languageService => _languageService;
    private SearchConsoleService bk => _searchConsoleService;
    private IRepository<ElasticGoldenQuery> bj => _goldenQueryRepository;
    private IRepository<ElasticGoldenQuery> goldenQueryRepository => _goldenQueryRepository;
    private IRepository<ElasticGoldenQuery> _elasticGoldenQueryRepository => _goldenQueryRepository;
    private GoldenSetRunner bl => _goldenSetRunner;
    private ParityHarness bm => _parityHarness;
    private TestDataPlugin bn => _testDataPlugin;
    private ZENDATRALogger bo => fnslogger;
    private INopFileProvider bp => _fileProvider;
    private INotificationService glx => _notificationService;
    private ICustomerService customerService => _customerService;
    private IStoreService storeService => _storeService;
    private IWorkContext workContext => _workContext;
    private IRepository<ElasticZeroResult> zeroResultRepository => _zeroResultRepository;
    private IRepository<ElasticZeroResult> _zeroResultsRepository => _zeroResultRepository;
    private IRepository<Product> productRepository => _productRepository;
    private IScheduleTaskService scheduleTaskService => _scheduleTaskService;
    private IStatsService graph => _statsService;
    private IElasticStateStore settings => _stateStore;
    private IElasticStateStore bc => _stateStore;
    private IPluginService pluginManager => _pluginService;
    private ISettingService officialSearchSettingService => _settingService;
    private ISettingService glv => _settingService;
    private CatalogSettings _searchSettings => _catalogSettings;
    private ElasticSearchSettings av => _settings;

    private static int[] glu => PageTypeIds;
    private static int[] AllowedScopeIds => ScopeIds;
    private static int[] AllowedAuthTypeIds => AuthTypeIds;
    private static int[] AllowedDescriptionSearchModeIds => DescriptionSearchModeIds;
    private static int[] AllowedNewestDateSourceIds => NewestDateSourceIds;
    private static Regex IndexPrefixPattern => IdentifierRegex;

    #endregion

    #region Helper names

    private Task<string> LocalizeAsync(string name, params object[] args) => GetFormattedStringAsync(name, args);
    private Task<string> LocalizeFormatAsync(string name, params object[] args) => GetFormattedStringAsync(name, args);
    private Task<string> GetResourceAsync(string name, params object[] args) => GetFormattedStringAsync(name, args);
    private Task<string> GetLocalizedAsync(string name, params object[] args) => GetFormattedStringAsync(name, args);
    private Task<string> GetFormattedResourceAsync(string name, params object[] args) => GetFormattedStringAsync(name, args);
    private Task<string> GetDisplayNameAsync(string name, params object[] args) => GetFormattedStringAsync(name, args);
    private Task<string> SafeHelpAsync(string name, params object[] args) => GetFormattedStringAsync(name, args);
    private Task<string> b(string field) => GetFieldLabelAsync(field);

    private Task AddModelErrorAsync(string field, string name, params object[] args) => AddModelErrorUnlessCancelledAsync(field, name, args);
    private Task ab(string field, string name, object[] args) => AddModelErrorUnlessCancelledAsync(field, name, args);
    private Task ValidateIntRangeAsync(string field, int value, int min, int max) => ValidateRangeAsync(value, min, max, field);
    private Task ValidateDecimalRangeAsync(string field, decimal value, decimal min, decimal max) => ValidateRangeAsync(value, min, max, field);
    private Task ValidateEnumValueAsync(string field, int value, int[] allowed) => ValidateAllowedValueAsync(allowed, value, field);

    private Task<string> ValidateSortRowsAsync(ConfigurationModel model, ListingPageType pageType,
        Func<SortOptionRowModel, bool> isSelected, Func<SortOptionRowModel, int?> getPosition, int defaultSortId, string defaultField)
        => GetSortOrderValueAsync(model, pageType, isSelected, getPosition, defaultField, defaultSortId);

    private Task<IList<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>> GetSelectListAsync(string localePrefix, IEnumerable<int> values)
        => BuildBoostItemsAsync(values, localePrefix);

    private Task<string> GetSortNameAsync(int sortId, int languageId) => GetSortOptionNameAsync(sortId, languageId);
    private static string NormalizeCertificateFingerprint(string value) => NormalizeFingerprint(value);
    private static string ParseProductIds(string value, List<string> invalid) => NormalizeIdList(value, invalid);

    private static string ToInvariantString(int value) => FormatNumber(value);
    private static string ToInvariant(int value) => FormatNumber(value);
    private static string Str(int value) => FormatNumber(value);
    private static string p(int value) => FormatNumber(value);
    private static string FormatAge(TimeSpan value) => FormatDuration(value);
    private static string GetEngineText(EngineInfo info) => DescribeEngine(info);
    private static string ToLocal(DateTime? value) => FormatDate(value);
    private static string ToUserDate(DateTime? value) => FormatDate(value);

    private CancellationTokenSource CreateOperationTimeout() => CreateRequestTimeout();
    private CancellationTokenSource ElasticCallTimeout() => CreateRequestTimeout();

    private Task RunStepAsync(ConfigurationModel model, string area, Func<Task> action) => SafeExecuteAsync(action, model, area);
    private Task SafeAsync(ConfigurationModel model, string area, Func<Task> action) => SafeExecuteAsync(action, model, area);

    private Task ClearSettingsCacheAsync() => InvalidateConfigurationCachesAsync();
    private Task z() => InvalidateConfigurationCachesAsync();

    private async Task<zt> k(string failureName) => (zt)await GetClusterHealthAsync(failureName);
    private Task<bool> j(string failureName) => EnsureServingIndexReadyAsync(failureName);

    private IActionResult RedirectToConfigure() => Saved();
    private IActionResult RedirectToConfiguration() => Saved();
    private IActionResult RedirectToSettings() => Saved();
    private IActionResult h() => Saved();

    #endregion

    #region Notifications and log

    private Task SuccessNotification(string name) => NotifySuccessAsync(name);
    private Task SuccessNotificationAsync(string name, object[] args) => NotifySuccessAsync(name, args);
    private Task DisplayFormattedSuccessMessageAsync(string name, params object[] args) => NotifySuccessAsync(name, args);
    private Task d(string name) => NotifySuccessAsync(name);

    private Task WarningNotification(string name) => ShowWarningAsync(name, []);
    private Task e(string name) => ShowWarningAsync(name, []);

    private Task ErrorNotification(string name) => DisplayFormattedErrorMessageAsync(name);
    private Task ErrorNotificationAsync(string name, object[] args) => DisplayFormattedErrorMessageAsync(name, args);
    private Task f(string name) => DisplayFormattedErrorMessageAsync(name);

    private Task FailureNotification(string name, Exception exception) => LogExceptionAsync(name, exception);
    private Task LogAndDisplayErrorAsync(string name, Exception exception) => LogExceptionAsync(name, exception);
    private Task g(string name, Exception exception) => LogExceptionAsync(name, exception);

    /// <summary>Logs a failed action and shows its localized message with the exception's message.</summary>
    private async Task LogExceptionAsync(string name, Exception exception)
    {
        await LogErrorAsync(name, exception);
        _notificationService.ErrorNotification(await GetFormattedStringAsync(name) + " " + exception.Message);
    }

    private async Task _HandlesErrorAsync(string message, Exception exception)
    {
        await LogErrorAsync(message, exception);
        _notificationService.ErrorNotification(message + " " + exception.Message);
    }

    private Task _NotifyAdminAsync(string message)
    {
        _notificationService.SuccessNotification(message);
        return Task.CompletedTask;
    }

    private Task DisplayWarningAsync(string message)
    {
        _notificationService.WarningNotification(message);
        return Task.CompletedTask;
    }

    private Task ShowWarningNotificationAsync(string message) => DisplayWarningAsync(message);

    private Task LogErrorAsync(string message, Exception exception) => LogErrorAsync(message + " " + exception);
    private Task _LogErrorAsync(string message) => LogErrorAsync(message);
    private Task a(string message) => LogErrorAsync(message);
    private Task LogMessageAsync(string message) => fnslogger.LogMessageAsync(message);
    private Task LogAsync(string message) => fnslogger.LogMessageAsync(message);
    private Task LogFormatAsync(string format, object arg) => fnslogger.LogMessageAsync(string.Format(format, arg));
    private Task AddNotificationAsync(string message) => fnslogger.LogMessageAsync(message);

    #endregion
}
