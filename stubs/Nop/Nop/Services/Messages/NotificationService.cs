// Stand-in for nopCommerce: written from how the plug-in calls it.
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace Nop.Services.Messages;

/// <summary>Keeps the messages in the request's TempData, which outlives a redirect.</summary>
public class NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
    : INotificationService
{
    public void SuccessNotification(string message, bool encode = true) => Notify(NotifyType.Success, message, encode);

    public void WarningNotification(string message, bool encode = true) => Notify(NotifyType.Warning, message, encode);

    public void ErrorNotification(string message, bool encode = true) => Notify(NotifyType.Error, message, encode);

    private void Notify(NotifyType type, string message, bool encode)
    {
        var tempData = tempDataDictionaryFactory.GetTempData(httpContextAccessor.HttpContext);
        var messages = tempData[NopMessageDefaults.NotificationListKey] is string json
            ? JsonSerializer.Deserialize<List<NotifyData>>(json)
            : new List<NotifyData>();

        messages.Add(new NotifyData { Type = type, Message = message, Encode = encode });
        tempData[NopMessageDefaults.NotificationListKey] = JsonSerializer.Serialize(messages);
    }
}
