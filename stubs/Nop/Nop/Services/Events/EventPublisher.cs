// Stand-in for nopCommerce: written from how the plug-in calls it.
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Services.Events;

/// <summary>Hands each event to every registered <see cref="IConsumer{T}"/> of its type.</summary>
public class EventPublisher : IEventPublisher
{
    private readonly IServiceProvider _serviceProvider;

    public EventPublisher(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
            await consumer.HandleEventAsync(@event);
    }
}
