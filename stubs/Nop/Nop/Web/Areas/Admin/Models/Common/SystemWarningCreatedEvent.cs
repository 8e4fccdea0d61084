// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Web.Areas.Admin.Models.Common;

/// <summary>Published when the admin area gathers its system warnings, so that plug-ins add theirs.</summary>
public class SystemWarningCreatedEvent
{
    public SystemWarningCreatedEvent(IList<SystemWarningModel> systemWarnings)
    {
        SystemWarnings = systemWarnings;
    }

    public IList<SystemWarningModel> SystemWarnings { get; }
}
