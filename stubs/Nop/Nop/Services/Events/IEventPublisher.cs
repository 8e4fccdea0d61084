// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Services.Events;

public interface IEventPublisher
{
    Task PublishAsync<TEvent>(TEvent @event);
}
