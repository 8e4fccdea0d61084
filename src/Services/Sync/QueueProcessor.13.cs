using System.Text.Json;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Models.Sync;
using MelveVo.Plugin.Search.Elastic.Services.Search;
using MelveVo.Plugin.Search.Elastic.Services.Search.Models;
using MelveVo.Plugin.Search.Elastic.Services.Search.Options;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Seo;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

public partial class QueueProcessor : IQueueProcessor
{
    #region Private Methods

    private async Task Log(string message, Exception exception = null, string kind = "")
    {
        try
        {
            await WriteToFileAsync($"{message}{Environment.NewLine}{exception}");

            if (IsWarningOrError(kind))
            {
                await _logger.WarningAsync($"{PluginLog.SystemName}: {message}", exception);
            }
        }
        catch
        {
        }
    }
    #endregion
}
