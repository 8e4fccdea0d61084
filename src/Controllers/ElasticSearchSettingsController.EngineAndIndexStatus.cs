/*
 * Copies rebuild progress, queue backlog, engine info and index status into the configuration
 * model for display. Each prepare method reads one service, maps the result onto display fields
 * and formats dates, durations and numbers. Null results become defaults or leave the fields
 * unchanged. PrepareIndexInfoAsync uses a timeout source owned by the caller and a language name
 * map to label index languages. AddModelErrorAsync localizes a resource with arguments and
 * attaches it to a form field.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Models;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Search.Elastic.Controllers;

public partial class ElasticSearchSettingsController : BaseAdminController
{
    private async Task PrepareModelAsync(ConfigurationModel model)
    {
        // A missing state is shown as Idle rather than failing.
        RebuildState state = await _rebuildService.GetStateAsync() ?? new RebuildState { Status = RebuildStatus.Idle };
        // The resource key comes from the numeric status; for example, a status whose value is 2
        // reads "RebuildReason_2".
        string statusResourceName = "RebuildReason_" + FormatNumber((int)state.Status);
        model.RebuildStatusText = await GetFormattedStringAsync(statusResourceName);

        model.RebuildRunning = state.Status == RebuildStatus.Running;
        model.RebuildProcessed = state.Processed;
        model.RebuildTotal = state.Total;
        model.RebuildFailed = state.Failed;
        // The multiplication is done in long, a zero total yields 0, and the result is capped at
        // 100; for example, 45 processed of 200 gives 4500 / 200 = 22.
        model.RebuildPercent = state.Total > 0 ? (int)Math.Min(100L, state.Processed * 100L / state.Total) : 0;
        model.RebuildMessage = state.Message;
        model.RebuildReason = state.Reason;
        model.RebuildIndexName = state.IndexName;
        model.RebuildStartedOn = FormatDate(state.StartedOnUtc);
        model.RebuildFinishedOn = FormatDate(state.FinishedOnUtc);
    }

    private async Task PreparePendingInfoAsync(ConfigurationModel model)
    {
        model.QueuePending = await _queueWriter.CountPendingAsync();
        model.QueueFailed = await _queueWriter.CountFailedAsync();
        TimeSpan? age = await _queueWriter.GetOldestPendingAgeAsync();
        model.QueueOldestAge = age.HasValue ? FormatDuration(age.Value) : string.Empty;
        // The queue counts as lagging only when an oldest pending age exists and exceeds the
        // consumer's threshold.
        model.QueueLagging = age.HasValue && age.Value > SystemWarningCreatedEventConsumer.QueueLagThreshold;

        // Failed item details are loaded only when the failed count is positive.
        if (model.QueueFailed <= 0)
            return;

        // Passes 20 to GetFailedAsync; a null result is treated as an empty list.
        IList<ElasticQueueItem> failed = await _queueWriter.GetFailedAsync(20) ?? new List<ElasticQueueItem>();
        foreach (ElasticQueueItem item in failed)
        {
            model.FailedItems.Add(new FailedQueueItemModel
            {
                Kind = await GetFormattedStringAsync("Kind_" + FormatNumber(item.Kind)),
                EntityId = item.EntityId,
                Attempts = item.Attempts,
                LastError = item.LastError,
                EnqueuedOn = FormatDate(item.EnqueuedOnUtc)
            });
        }
    }

    private async Task PrepareEngineInfoAsync(ConfigurationModel model, CancellationTokenSource timeoutSource)
    {
        // A null engine result shows as unreachable and unsupported with an empty description.
        EngineInfo engine = await _engineClient.GetInfoAsync(false, timeoutSource.Token);
        model.EngineReachable = engine?.Reachable ?? false;
        model.EngineSupported = engine?.IsSupported ?? false;
        model.EngineDescription = DescribeEngine(engine);
        model.EngineMessage = engine?.Message;
    }

    private async Task PrepareIndexInfoAsync(ConfigurationModel model, CancellationTokenSource timeoutSource, IDictionary<int, string> languageNames)
    {
        IndexStatus result = await _indexManager.GetStatusAsync(timeoutSource.Token);
        if (result == null)
            return;

        // Alias and description are overwritten only when non-empty, so values already on the
        // model survive a blank status.
        if (!string.IsNullOrEmpty(result.AliasName))
            model.AliasName = result.AliasName;

        if (!string.IsNullOrEmpty(result.EngineDescription))
            model.EngineDescription = result.EngineDescription;

        model.AliasExists = result.AliasExists;
        model.ServingIndex = result.ServingIndex;
        model.PreviousIndex = result.PreviousIndex;
        // This must follow the assignments of PreviousIndex and AliasName above, because it reads
        // both from the model.
        model.CanRollback = IsRollbackAvailable(model.PreviousIndex, model.AliasName);
        model.DocumentCount = result.DocumentCount;
        model.MappingVersionMatches = result.MappingVersionMatches;
        model.SiteMatches = result.SiteMatches;
        model.IsServing = result.IsServing;

        foreach (string message in result.Messages ?? new List<string>())
            model.IndexMessages.Add(message);

        if (result.Meta != null)
        {
            model.IndexMappingVersion = result.Meta.MappingVersion;
            model.IndexPluginVersion = result.Meta.PluginVersion;
            model.IndexSiteUrl = result.Meta.SiteUrl;
            model.IndexCreatedOn = FormatDate(result.Meta.CreatedOnUtc);
            // An id without a known name is shown as its number; for example, ids [1, 7] with only
            // 1 named English give "English, 7".
            model.IndexLanguages = string.Join(
                ", ",
                (result.Meta.LanguageIds ?? new List<int>()).Select(id =>
                    languageNames.TryGetValue(id, out string name) ? name : FormatNumber(id)));
        }
    }

    private async Task AddModelErrorAsync(string field, string name, params object[] args)
        => ModelState.AddModelError(field, await GetFormattedStringAsync(name, args));
}
