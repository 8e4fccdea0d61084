// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Common;

/// <summary>One warning on the admin area's system warnings page.</summary>
public record SystemWarningModel : BaseNopModel
{
    public SystemWarningLevel Level { get; set; }

    public string Text { get; set; }

    /// <summary>Whether <see cref="Text"/> is HTML to show as it is.</summary>
    public bool DontEncode { get; set; }
}
