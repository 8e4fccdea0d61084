// Stand-in for the store's admin area: its plug-in list's uninstall and its system warnings page.
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Common;

namespace Host;

public class PluginController : BaseAdminController
{
    [HttpPost]
    public async Task<IActionResult> Uninstall(string systemName)
    {
        if (systemName != StoreHost.Descriptor.SystemName)
            return NotFound();

        await StoreHost.UninstallPluginAsync(HttpContext.RequestServices);
        return Content($"{systemName} is uninstalled; the next start installs it again.");
    }
}

public class CommonController : BaseAdminController
{
    private readonly IEventPublisher _eventPublisher;

    public CommonController(IEventPublisher eventPublisher)
    {
        _eventPublisher = eventPublisher;
    }

    /// <summary>The system warnings page: the store's list, which plug-ins fill through the event.</summary>
    public async Task<IActionResult> Warnings()
    {
        var warnings = new List<SystemWarningModel>();
        await _eventPublisher.PublishAsync(new SystemWarningCreatedEvent(warnings));
        return View("~/Views/Common/Warnings.cshtml", warnings);
    }
}
