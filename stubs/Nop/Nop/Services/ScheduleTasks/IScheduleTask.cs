// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Services.ScheduleTasks;

/// <summary>The work of a schedule task, created by its type name.</summary>
public interface IScheduleTask
{
    Task ExecuteAsync();
}
