// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Services.Messages;

/// <summary>Queues messages for the admin to see on the next page shown.</summary>
public interface INotificationService
{
    void SuccessNotification(string message, bool encode = true);

    void WarningNotification(string message, bool encode = true);

    void ErrorNotification(string message, bool encode = true);
}
