// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Events;

public class EntityUpdatedEvent<T> where T : BaseEntity
{
    public EntityUpdatedEvent(T entity)
    {
        Entity = entity;
    }

    public T Entity { get; }
}
