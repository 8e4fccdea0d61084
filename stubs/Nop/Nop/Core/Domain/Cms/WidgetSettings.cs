// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Cms;

public class WidgetSettings : ISettings
{
    /// <summary>System names of the widget plug-ins whose zones the store renders.</summary>
    public List<string> ActiveWidgetSystemNames { get; set; } = new();
}
