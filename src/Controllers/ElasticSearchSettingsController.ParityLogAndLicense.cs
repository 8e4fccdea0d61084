/*
 * Handles the configuration page's extra buttons: a parity run whose report is shown on the page,
 * clearing and downloading the plug-in's log file, and renewing the trial period. It also holds
 * the loader that fills the page's role, store and language lists, its synonyms and its license
 * details. Each button reaches its own Configure action through the form key it posts. The log and
 * trial actions end in a redirect, while the parity action shows the page again so its report
 * reaches the view together with the posted model.
 */
using System.Text.RegularExpressions;
using MelveVo.Plugin.Search.Elastic.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Search.Elastic.Controllers
{
    public partial class ElasticSearchSettingsController : BaseAdminController
    {
        /// <summary>
        /// An index prefix must start with a letter or digit and continue with letters, digits,
        /// underscores or hyphens. The save step lowercases the prefix before testing it.
        /// </summary>
        private static readonly Regex IdentifierRegex = new Regex(@"^(?=[A-Za-z0-9])[A-Za-z0-9_-]*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Two or more comma-separated terms. Each term starts with a letter and continues with
        /// letters, digits or the characters - + = &gt; ~. Spaces are allowed only around the
        /// commas.
        /// </summary>
        private static readonly Regex SynonymRuleRegex = new Regex(@"^[A-Za-z][A-Za-z0-9\-\+=>~]*(\s*,\s*[A-Za-z][A-Za-z0-9\-\+=>~]*)+$", RegexOptions.CultureInvariant);
        private static readonly int[] PositionsPair = [0, 10];
        private static readonly int[] PositionsTriple = [0, 10, 20];
        private static readonly int[] PositionsTripleAlt = [0, 10, 20];
        private static readonly int[] PositionsPairAlt = [0, 10];
        private static readonly int[] PageSizeOptions = [50, 10, 20, 30, 40, 60];

        [HttpPost]
        [ActionName("Configure")]
        [FormValueRequired("runparity")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> RunParity(MelveVo.Plugin.Search.Elastic.Models.ConfigurationModel model)
        {
            try
            {
                // Runs the harness with 100 as its argument. A null report is replaced with one
                // that carries only the localized no-report error, so the model gets a report on
                // this path as well.
                var parityReport = await _parityHarness.RunAsync(100)
                    ?? new MelveVo.Plugin.Search.Elastic.Services.Diagnostics.ParityReport
                    {
                        Error = await GetFormattedStringAsync("Plugins.ZENDATRA.Elastic.Parity.NoReport"),
                    };

                // Drops null mismatch entries and turns a null list into an empty one, so the loop
                // below can enumerate it.
                parityReport.MismatchDetails = [.. (parityReport.MismatchDetails ?? [])
                    .Where(mismatch => mismatch != null)];

                foreach (var mismatch in parityReport.MismatchDetails)
                {
                    // Null side lists become empty, so every remaining mismatch has both lists
                    // set.
                    mismatch.OnlyInEngine ??= [];
                    mismatch.OnlyInSql ??= [];
                }

                model.ParityReport = parityReport;
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while the page's report shows only its
                // message.
                await LogMessageAsync("ZENDATRAElastic Parity Error: " + ex);

                model.ParityReport = new MelveVo.Plugin.Search.Elastic.Services.Diagnostics.ParityReport
                {
                    Error = ex.Message,
                };
            }

            // The page is shown for the posted model so that its ParityReport is displayed. A
            // redirect would start from a new model without it.
            return await ShowSettingPageAsync(model);
        }

        [HttpPost]
        [ActionName("Configure")]
        [FormValueRequired("clearlogfile")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ClearLogFile()
        {
            try
            {
                // An exception while clearing is logged and shown as an error. In both cases the
                // admin is sent back to the page.
                fnslogger.ClearLogFile();
                await DisplaySuccessAsync("Log file cleared");
            }
            catch (Exception ex)
            {
                await LogErrorAndNotifyAsync("Log file clear faild!", ex);
            }
            return RedirectToConfigure();
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> GetLogFile()
        {
            // When ReadAllBytesAsync returns null, the admin simply goes back to the page.
            // Otherwise the bytes are sent as a generic binary download under the log file's own
            // name.
            var data = await fnslogger.ReadAllBytesAsync();
            if (data != null)
                return File(data, "application/octet-stream", _fileProvider.GetFileName(fnslogger.GetLogFilePath()));

            return RedirectToConfigure();
        }

        [HttpPost]
        [ActionName("Configure")]
        [FormValueRequired("extendtrial")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ExtendTrial()
        {
            try
            {
                // A false result logs the debug text and shows each reported error, with no
                // success banner. An exception is logged and shown instead.
                var result = await _testDataPlugin.RenewTrialPeriodAsync();
                if (!result)
                {
                    await LogMessageAsync(_testDataPlugin.GetDebug());
                    if (_testDataPlugin.HasErrors())
                        foreach (var error in _testDataPlugin.GetErrors())
                            _notificationService.ErrorNotification(error);
                }
                else
                {
                    _notificationService.SuccessNotification("ZENDATRAElastic - Trial extended successfully!");
                }
            }
            catch (Exception ex)
            {
                await LogErrorAndNotifyAsync("ZENDATRAElastic Trial renew faild!", ex);
            }

            return RedirectToConfigure();
        }

        private async Task LoadModelAsync(ConfigurationModel model)
        {
            // Passing false leaves inactive customer roles out.
            var roles = await _customerService.GetAllCustomerRolesAsync(false);
            model.AvailableCustomerRoles = roles.Select(role => new SelectListItem
            {
                Value = FormatNumber(role.Id),
                Text = role.Name
            }).ToList();

            static bool enabled(Nop.Core.Domain.Localization.Language language) => language.Published;
            static int languageId(Nop.Core.Domain.Localization.Language language) => language.Id;
            static string languageName(Nop.Core.Domain.Localization.Language language) => language.Name;
            static int storeId(Nop.Core.Domain.Stores.Store store) => store.Id;
            static string storeName(Nop.Core.Domain.Stores.Store store) => store.Name;

            var stores = await _storeService.GetAllStoresAsync();
            var workingLanguage = await _workContext.GetWorkingLanguageAsync();
            model.AvailableStores =
            [
                .. stores.Select(store => new SelectListItem { Value = FormatNumber(storeId(store)), Text = storeName(store) }),
            ];

            // Only published languages, ordered by id. Their names also label the synonyms below,
            // so a synonym for an unpublished language shows its id instead of a name.
            var languages = (await _languageService.GetAllLanguagesAsync())
                .Where(enabled)
                .OrderBy(languageId)
                .ToList();
            var languageNames = languages.ToDictionary(languageId, languageName);

            // The admin's working language is pre-selected by comparing ids.
            model.AvailableLanguages = [.. languages.Select(language => new SelectListItem
            {
                Value = FormatNumber(languageId(language)),
                Text = languageName(language),
                Selected = languageId(language) == languageId(workingLanguage),
            })];

            // A null synonym list is treated as empty.
            var synonyms = await _synonymService.GetAllAsync(false) ?? [];
            // Sorted by language, then display order, then id, which gives a fixed order for ties.
            // Language id 0 gets an empty name. For example, a synonym for language 7 that is
            // missing or unpublished shows FormatNumber(7).
            model.Synonyms = [.. synonyms
                .OrderBy(synonym => synonym.LanguageId)
                .ThenBy(synonym => synonym.DisplayOrder)
                .ThenBy(synonym => synonym.Id)
                .Select(synonym => new SynonymRowModel
                {
                    Id = synonym.Id,
                    LanguageId = synonym.LanguageId,
                    LanguageName = synonym.LanguageId == 0 ? string.Empty : languageNames.TryGetValue(synonym.LanguageId, out var name) ? name : FormatNumber(synonym.LanguageId),
                    Rule = synonym.Rule,
                    Enabled = synonym.Enabled,
                    DisplayOrder = synonym.DisplayOrder,
                })];

            model.LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
            model.StoreUrl = await _testDataPlugin.GetStoreUrlAsync();
            model.TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd();
        }
    }
}
