// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Logging;

/// <summary>An entry of the store's log.</summary>
public class Log : BaseEntity
{
    public int LogLevelId { get; set; }

    public string ShortMessage { get; set; }

    public string FullMessage { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
