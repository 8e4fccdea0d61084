// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Services.Messages;

public enum NotifyType
{
    Success,
    Error,
    Warning
}
