// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.ScheduleTasks;

/// <summary>A task the store runs every <see cref="Seconds"/> seconds; <see cref="Type"/> is its class's assembly-qualified name.</summary>
public class ScheduleTask : BaseEntity
{
    public string Name { get; set; }

    public int Seconds { get; set; }

    public string Type { get; set; }

    public bool Enabled { get; set; }

    public bool StopOnError { get; set; }

    public DateTime? LastEnabledUtc { get; set; }

    public DateTime? LastStartUtc { get; set; }

    public DateTime? LastEndUtc { get; set; }

    public DateTime? LastSuccessUtc { get; set; }
}
