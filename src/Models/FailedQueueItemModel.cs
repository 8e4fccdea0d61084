using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Search.Elastic.Models;

/// <summary>
/// One row of the failed-queue admin page.
/// </summary>
public record FailedQueueItemModel : BaseNopModel
{
    public string Kind { get; set; }
    public int EntityId { get; set; }
    public int Attempts { get; set; }
    public string LastError { get; set; }
    public string EnqueuedOn { get; set; }
}
