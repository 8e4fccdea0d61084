// Stand-in for nopCommerce: written from how the plug-in calls it.
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Framework.Components;

/// <summary>Base class of the store's view components.</summary>
public abstract class NopViewComponent : ViewComponent
{
}
