// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;

namespace Nop.Services.ScheduleTasks;

public class ScheduleTaskService : IScheduleTaskService
{
    private readonly IRepository<ScheduleTask> _taskRepository;

    public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
    {
        _taskRepository = taskRepository;
    }

    public async Task<ScheduleTask> GetTaskByTypeAsync(string type)
    {
        return string.IsNullOrWhiteSpace(type) ? null
            : await _taskRepository.Table.Where(t => t.Type == type).OrderBy(t => t.Id).FirstOrDefaultAsync();
    }

    /// <summary>The tasks by name; only enabled ones unless showHidden.</summary>
    public async Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false)
    {
        return await _taskRepository.Table.Where(t => showHidden || t.Enabled).OrderBy(t => t.Name).ToListAsync();
    }

    public Task InsertTaskAsync(ScheduleTask task) => _taskRepository.InsertAsync(task);

    public Task UpdateTaskAsync(ScheduleTask task) => _taskRepository.UpdateAsync(task);

    public Task DeleteTaskAsync(ScheduleTask task) => _taskRepository.DeleteAsync(task);
}
