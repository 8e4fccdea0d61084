// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Services.Messages;

public static class NopMessageDefaults
{
    /// <summary>The TempData key under which the waiting notifications are kept, as JSON.</summary>
    public const string NotificationListKey = "NopNotifications";
}
