// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Services.Events;

/// <summary>Handles published events of type T.</summary>
public interface IConsumer<T>
{
    Task HandleEventAsync(T eventMessage);
}
