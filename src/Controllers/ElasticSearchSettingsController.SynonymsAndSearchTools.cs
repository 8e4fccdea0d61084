/*
 * Adds synonym management and search diagnostic tools to the settings controller; every action
 * here except the export shares the Configure action name, and FormValueRequired picks the handler
 * by which submit field is present in the posted form. The actions that change data (add, delete,
 * toggle and import synonyms, delete a golden query) report through notifications and end with a
 * redirect to the configuration page. The diagnostic actions (console, analyze, golden set) store
 * their result on the posted model and re-render the page through ShowSettingPageAsync, so the
 * result appears beside the submitted input. Every action catches its exceptions and either logs
 * them or turns them into an error result.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Models;
using MelveVo.Plugin.Search.Elastic.Services.Diagnostics;
using MelveVo.Plugin.Search.Elastic.Services.Sorting;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Search.Elastic.Controllers
{
    public partial class ElasticSearchSettingsController : BaseAdminController
    {
        [HttpPost]
        [ActionName("Configure")]
        [FormValueRequired("addsynonym")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> AddSynonym(ConfigurationModel model)
        {
            try
            {
                // A null rule is treated as empty, and trimming means a rule of only spaces fails
                // the required check below.
                var synonymRule = (model.NewSynonymRule ?? string.Empty).Trim();
                string validationError;

                // Checks run cheapest first and stop at the first failure: empty, then over 2000
                // characters, then the synonym service's own syntax check, whose non-empty return
                // is taken as the error text.
                if (synonymRule.Length == 0)
                    validationError = await GetFormattedStringAsync("ZENDATRA_SearchElastic.Synonyms.RuleRequired");
                else if (synonymRule.Length > 2000)
                    validationError = await GetFormattedStringAsync("ZENDATRA_SearchElastic.Synonyms.Errors.RuleTooLong", new object[] { FormatNumber(2000) });
                else
                    validationError = _synonymService.Validate(synonymRule);

                var languages = await _languageService.GetAllLanguagesAsync(true);
                // The language check runs only when the rule itself passed. A language id of 0
                // skips the lookup and is stored as it is, while any other id must match a
                // returned language.
                if (string.IsNullOrEmpty(validationError) &&
                    model.NewSynonymLanguageId != 0 &&
                    !languages.Any(language => language.Id == model.NewSynonymLanguageId))
                {
                    var languageText = await GetFieldLabelAsync(nameof(model.NewSynonymLanguageId));
                    validationError = await GetFormattedStringAsync("ZENDATRA_SearchElastic.Synonyms.Errors.LanguageInvalid", new object[] { languageText });
                }

                if (!string.IsNullOrEmpty(validationError))
                {
                    // On a validation error the page is rendered again with the posted model
                    // instead of redirecting, so the ModelState error and the typed rule stay
                    // visible.
                    ModelState.AddModelError(string.Empty, validationError);
                    return await ShowSettingPageAsync(model);
                }

                var existingSynonyms = await _synonymService.GetAllAsync(false);
                // Guards against a null list so the DisplayOrder calculation below works on an
                // empty set.
                var synonyms = existingSynonyms ?? new List<ElasticSynonym>();
                // The new rule goes after the current maximum, so existing orders 1, 4 and 2 give
                // 5, and no existing synonyms give 1. New rules always start enabled.
                await _synonymService.InsertAsync(new ElasticSynonym
                {
                    LanguageId = model.NewSynonymLanguageId,
                    Rule = synonymRule,
                    Enabled = true,
                    DisplayOrder = synonyms.Any() ? synonyms.Max(synonym => synonym.DisplayOrder) + 1 : 1
                });

                var message = await GetFormattedStringAsync("ZENDATRA_SearchElastic.Synonyms.Added");
                // The resolved text is written to the log, while the notification is built from
                // the resource key.
                await LogMessageAsync(message);
                await NotifySuccessAsync("ZENDATRA_SearchElastic.Synonyms.Added", new object[0]);
            }
            catch (Exception exception)
            {
                // Any failure, including one raised after the insert, is logged, and the user
                // still gets the redirect below without a success message.
                await LogExceptionAsync("ZENDATRA_SearchElastic.Errors.AddSynonym", exception);
            }

            return RedirectToConfigure();
        }

        [HttpPost]
        [ActionName("Configure")]
        [FormValueRequired("deletesynonym")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> DeleteSynonym(int deletesynonym)
        {
            try
            {
                var synonyms = await _synonymService.GetAllAsync(false);
                // The synonym is found by scanning the full list for a matching Id; a missing id
                // reaches the not-found branch.
                var synonym = (synonyms ?? new List<ElasticSynonym>()).FirstOrDefault(item => item.Id == deletesynonym);

                if (synonym == null)
                {
                    await DisplayFormattedErrorMessageAsync("ZENDATRA_SearchElastic.Synonyms.NotFound", new object[0]);
                    return RedirectToConfigure();
                }

                await _synonymService.DeleteAsync(synonym);

                var message = await GetFormattedStringAsync("ZENDATRA_SearchElastic.Synonyms.Deleted");
                await LogMessageAsync(message);
                await NotifySuccessAsync("ZENDATRA_SearchElastic.Synonyms.Deleted", new object[0]);
            }
            catch (Exception exception)
            {
                await LogExceptionAsync("ZENDATRA_SearchElastic.Errors.DeleteSynonym", exception);
            }

            return RedirectToConfigure();
        }

        [HttpPost]
        [ActionName("Configure")]
        [FormValueRequired("togglesynonym")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ToggleSynonym(int togglesynonym)
        {
            try
            {
                var synonyms = await _synonymService.GetAllAsync(false);
                var synonym = (synonyms ?? new List<ElasticSynonym>()).FirstOrDefault(item => item.Id == togglesynonym);

                if (synonym == null)
                {
                    await DisplayFormattedErrorMessageAsync("ZENDATRA_SearchElastic.Synonyms.NotFound", new object[0]);
                    return RedirectToConfigure();
                }

                // Flips the current state, so two posts with the same id bring the rule back to
                // its original state.
                synonym.Enabled = !synonym.Enabled;
                await _synonymService.UpdateAsync(synonym);

                var message = await GetFormattedStringAsync("ZENDATRA_SearchElastic.Synonyms.Updated");
                await LogMessageAsync(message);
                await NotifySuccessAsync("ZENDATRA_SearchElastic.Synonyms.Updated", new object[0]);
            }
            catch (Exception exception)
            {
                await LogExceptionAsync("ZENDATRA_SearchElastic.Errors.UpdateSynonym", exception);
            }

            return RedirectToConfigure();
        }

        [HttpPost]
        [ActionName("Configure")]
        [FormValueRequired("importsynonyms")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ImportSynonyms(ConfigurationModel model)
        {
            try
            {
                // Empty or whitespace-only text is rejected here, before the import service is
                // called.
                if (string.IsNullOrWhiteSpace(model.SynonymsImportText))
                {
                    await DisplayFormattedErrorMessageAsync("ZENDATRA_SearchElastic.Synonyms.ImportEmpty", new object[0]);
                    return RedirectToConfigure();
                }

                var importedCount = await _synonymService.ImportCsvAsync(model.SynonymsImportText);
                // Only an import that added rows is logged, but the success notification is shown
                // every time with the count, so an import of zero rows reports 0.
                if (importedCount > 0)
                {
                    var message = await GetFormattedStringAsync("ZENDATRA_SearchElastic.Synonyms.ImportSuccess");
                    await LogMessageAsync(message);
                }

                await NotifySuccessAsync("ZENDATRA_SearchElastic.Synonyms.Imported", new object[] { FormatNumber(importedCount) });
            }
            catch (Exception exception)
            {
                await LogExceptionAsync("ZENDATRA_SearchElastic.Errors.ImportSynonyms", exception);
            }

            return RedirectToConfigure();
        }

        /// <summary>
        /// This action has no HttpPost or ActionName attribute, so it is reached by its own name
        /// and returns a file download instead of the settings page.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ExportSynonyms()
        {
            try
            {
                var csvContent = await _synonymService.ExportCsvAsync();
                // A null export becomes an empty file instead of failing in GetBytes.
                var bytes = new UTF8Encoding(false).GetBytes(csvContent ?? string.Empty);
                return File(bytes, "text/csv", "elastic-synonyms.csv");
            }
            catch (Exception exception)
            {
                await LogExceptionAsync("ZENDATRA_SearchElastic.Errors.ExportSynonyms", exception);
                // On failure the user is sent back to the configuration page, not given a partial
                // file.
                return RedirectToConfigure();
            }
        }

        [HttpPost]
        [ActionName("Configure")]
        [FormValueRequired("runconsole")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> RunConsole(ConfigurationModel model)
        {
            try
            {
                // The query is trimmed, then cut to MAX_QUERY_LENGTH characters rather than
                // rejected.
                var query = (model.ConsoleQuery ?? string.Empty).Trim();
                if (query.Length > MAX_QUERY_LENGTH)
                    query = query.Substring(0, MAX_QUERY_LENGTH);

                // Each posted value is coerced into a usable request: an unknown page type becomes
                // Search, a negative entity id such as -3 becomes 0, an unknown sort id becomes 0,
                // and role ids [0, 3, 3, -1, 5] become [3, 5]. Page size is fixed at 20.
                var request = new ConsoleRequest
                {
                    Query = query,
                    PageType = PageTypeIds.Contains(model.ConsolePageTypeId) ? (ListingPageType)model.ConsolePageTypeId : ListingPageType.Search,
                    EntityId = Math.Max(0, model.ConsoleEntityId),
                    SortId = ZendatraSortIds.IsKnown(model.ConsoleSortId) ? model.ConsoleSortId : 0,
                    StoreId = model.ConsoleStoreId,
                    LanguageId = model.ConsoleLanguageId,
                    CustomerRoleIds = (model.ConsoleRoleIds ?? new List<int>()).Where(id => id > 0).Distinct().ToList(),
                    PageSize = 20
                };

                var consoleResult = await _searchConsoleService.RunAsync(request);
                // A null service result is replaced by a failed result, so the view always
                // receives a ConsoleResult.
                if (consoleResult == null)
                    consoleResult = new ConsoleResult
                    {
                        Success = false,
                        Error = await GetFormattedStringAsync("Common.UnknownColumn")
                    };

                // Null hits are dropped and a null list becomes empty, so the view can iterate
                // without checks.
                consoleResult.Hits = (consoleResult.Hits ?? new List<ConsoleHit>()).Where(hit => hit != null).ToList();
                model.ConsoleResult = consoleResult;
            }
            catch (Exception exception)
            {
                await LogMessageAsync("ZENDATRA_SearchElastic.Errors.RunConsole" + exception?.ToString());
                // The exception message is shown in the console area of the re-rendered page
                // instead of as a notification.
                model.ConsoleResult = new ConsoleResult
                {
                    Success = false,
                    Error = exception.Message
                };
            }

            return await ShowSettingPageAsync(model);
        }

        [HttpPost]
        [ActionName("Configure")]
        [FormValueRequired("runanalyze")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> RunAnalyze(ConfigurationModel model)
        {
            try
            {
                var text = (model.AnalyzeText ?? string.Empty).Trim();
                var field = (model.AnalyzeField ?? string.Empty).Trim();
                var analyzer = (model.AnalyzeAnalyzer ?? string.Empty).Trim();

                // Text is checked before field and analyzer, so only one error is shown at a time.
                // Each error is set on the result and the page is rendered again.
                if (text.Length == 0)
                {
                    model.AnalyzeResult = new AnalyzeResult
                    {
                        Success = false,
                        Error = await GetFormattedStringAsync("ZENDATRA_SearchElastic.Analyze.TextRequired")
                    };
                    return await ShowSettingPageAsync(model);
                }

                // At least one of field or analyzer must be given; either alone is enough.
                if (field.Length == 0 && analyzer.Length == 0)
                {
                    model.AnalyzeResult = new AnalyzeResult
                    {
                        Success = false,
                        Error = await GetFormattedStringAsync("ZENDATRA_SearchElastic.Analyze.FieldOrAnalyzerRequired")
                    };
                    return await ShowSettingPageAsync(model);
                }

                // The 1000-character cap is applied after the empty check, so a long text is cut
                // rather than refused.
                if (text.Length > 1000)
                    text = text.Substring(0, 1000);

                // An empty field or analyzer is passed as null, so only the supplied option
                // reaches the service.
                var analyzeResult = await _searchConsoleService.AnalyzeAsync(text, field.Length > 0 ? field : null, analyzer.Length > 0 ? analyzer : null);
                if (analyzeResult == null)
                    analyzeResult = new AnalyzeResult
                    {
                        Success = false,
                        Error = await GetFormattedStringAsync("Common.UnknownColumn")
                    };

                // Ensures Tokens is never null on the model, even for a failed result.
                if (analyzeResult.Tokens == null)
                    analyzeResult.Tokens = new List<string>();

                model.AnalyzeResult = analyzeResult;
            }
            catch (Exception exception)
            {
                await LogMessageAsync("ZENDATRA_SearchElastic.Errors.RunAnalyzer" + exception?.ToString());
                model.AnalyzeResult = new AnalyzeResult
                {
                    Success = false,
                    Error = exception.Message
                };
            }

            return await ShowSettingPageAsync(model);
        }

        [HttpPost]
        [ActionName("Configure")]
        [FormValueRequired("deletegolden")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> DeleteGoldenQuery(int deletegolden)
        {
            try
            {
                // The id comes from the button named deletegolden. The two extra arguments are
                // passed to the repository as they stand.
                var goldenQuery = await _goldenQueryRepository.GetByIdAsync(deletegolden, null, true);

                if (goldenQuery == null)
                {
                    await DisplayFormattedErrorMessageAsync("ZENDATRA_SearchElastic.GoldenSet.NotFound", new object[0]);
                    return RedirectToConfigure();
                }

                await _goldenQueryRepository.DeleteAsync(goldenQuery);
                await NotifySuccessAsync("ZENDATRA_SearchElastic.GoldenSet.Deleted", new object[0]);
            }
            catch (Exception exception)
            {
                await LogExceptionAsync("ZENDATRA_SearchElastic.Errors.DeleteGoldenQuery", exception);
            }

            return RedirectToConfigure();
        }

        [HttpPost]
        [ActionName("Configure")]
        [FormValueRequired("rungolden")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> RunGoldenSet(ConfigurationModel model)
        {
            try
            {
                // The report is always stored on the model and shown on the re-rendered page,
                // including when the run fails.
                var report = await _goldenSetRunner.RunAsync();
                if (report == null)
                    report = new GoldenSetReport
                    {
                        Error = await GetFormattedStringAsync("Common.UnknownColumn")
                    };

                // Null results are removed and each result's expected and actual id lists default
                // to empty, so the view can compare them without null checks.
                report.Results = (report.Results ?? new List<GoldenQueryResult>()).Where(result => result != null).ToList();
                foreach (var result in report.Results)
                {
                    result.ExpectedProductIds ??= new List<int>();
                    result.ActualProductIds ??= new List<int>();
                }

                model.GoldenReport = report;
            }
            catch (Exception exception)
            {
                await LogMessageAsync("ZENDATRA_SearchElastic.Errors.RunGoldenSet" + exception?.ToString());
                model.GoldenReport = new GoldenSetReport
                {
                    Error = exception.Message
                };
            }

            return await ShowSettingPageAsync(model);
        }
    }
}
