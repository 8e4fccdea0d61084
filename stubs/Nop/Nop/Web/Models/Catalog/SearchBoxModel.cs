// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Web.Framework.Models;

namespace Nop.Web.Models.Catalog;

/// <summary>The storefront's search box, handed to the widgets of its zone.</summary>
public record SearchBoxModel : BaseNopModel
{
    public bool AutoCompleteEnabled { get; set; }
}
