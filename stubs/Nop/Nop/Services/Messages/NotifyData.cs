// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Services.Messages;

/// <summary>One message waiting to be shown on the next page.</summary>
public class NotifyData
{
    public NotifyType Type { get; set; }

    public string Message { get; set; }

    public bool Encode { get; set; } = true;
}
