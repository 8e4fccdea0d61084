// Stand-in for the store's task scheduler: every few seconds it runs each enabled schedule task whose
// interval has passed, creating the task's class from its type name in a scope of its own.
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Services.ScheduleTasks;

namespace Host;

public class ScheduleTaskRunner : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ScheduleTaskRunner> _logger;

    public ScheduleTaskRunner(IServiceScopeFactory scopeFactory, ILogger<ScheduleTaskRunner> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            using (var scope = _scopeFactory.CreateScope())
            {
                var taskService = scope.ServiceProvider.GetRequiredService<IScheduleTaskService>();
                foreach (var task in await taskService.GetAllTasksAsync())
                {
                    if (task.LastStartUtc.HasValue && task.LastStartUtc.Value.AddSeconds(task.Seconds) > DateTime.UtcNow)
                        continue;

                    await RunAsync(task);
                }
            }

            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }
    }

    /// <summary>Runs one task and records its start, end and success.</summary>
    public async Task RunAsync(ScheduleTask task)
    {
        using var scope = _scopeFactory.CreateScope();
        var taskService = scope.ServiceProvider.GetRequiredService<IScheduleTaskService>();
        task.LastStartUtc = DateTime.UtcNow;
        await taskService.UpdateTaskAsync(task);
        try
        {
            var type = Type.GetType(task.Type, throwOnError: true);
            var instance = (IScheduleTask)ActivatorUtilities.CreateInstance(scope.ServiceProvider, type);
            await instance.ExecuteAsync();
            task.LastSuccessUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Schedule task {Name} failed", task.Name);
            if (task.StopOnError)
                task.Enabled = false;
        }

        task.LastEndUtc = DateTime.UtcNow;
        await taskService.UpdateTaskAsync(task);
    }
}
