using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Search.Elastic.Models;

/// <summary>
/// One row of the index-settings job strip.
/// </summary>
public record ScheduleTaskStatusModel : BaseNopModel
{
    public string Name { get; set; }
    public bool Found { get; set; }
    public bool Enabled { get; set; }
    public int Seconds { get; set; }
    public string LastStart { get; set; }
    public string LastSuccess { get; set; }
    public bool IsLagging { get; set; }
}
