/*
 * Routes the outcome of admin actions to the admin's notification banners and to the plug-in's
 * log. The error helpers write the log entry first, with the full exception text, and then show a
 * banner with only the exception's message. The success and warning helpers only show a banner and
 * return a finished task, so callers can await them the same way as the async helpers.
 */
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Search.Elastic.Controllers;

/// <summary>
/// Notifications to the admin and messages to the plug-in's log.
/// </summary>
public partial class ElasticSearchSettingsController : BaseAdminController
{
    #region Notifications and log

    /// <summary>Logs a failed action and shows its localized message with the exception's message.</summary>
    private async Task LogExceptionAsync(string name, Exception exception)
    {
        await LogErrorAsync(name, exception);
        _notificationService.ErrorNotification(await GetFormattedStringAsync(name) + " " + exception.Message);
    }

    private async Task LogErrorAndNotifyAsync(string message, Exception exception)
    {
        await LogErrorAsync(message, exception);
        _notificationService.ErrorNotification(message + " " + exception.Message);
    }

    private Task DisplaySuccessAsync(string message)
    {
        _notificationService.SuccessNotification(message);
        return Task.CompletedTask;
    }

    private Task DisplayWarningAsync(string message)
    {
        _notificationService.WarningNotification(message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Appending the exception itself, not its Message, puts the exception's ToString text in the
    /// log: its type, message and stack trace.
    /// </summary>
    private Task LogErrorAsync(string message, Exception exception) => LogMessageAsync(message + " " + exception);
    private Task LogFormatAsync(string format, object arg) => fnslogger.LogMessageAsync(string.Format(format, arg));

    #endregion
}
