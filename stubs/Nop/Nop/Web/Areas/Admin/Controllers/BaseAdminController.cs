// Stand-in for nopCommerce: written from how the plug-in calls it.
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Areas.Admin.Controllers;

/// <summary>The base of the admin area's controllers: their routes lie under /Admin.</summary>
[Area("Admin")]
public abstract class BaseAdminController : Controller
{
}
