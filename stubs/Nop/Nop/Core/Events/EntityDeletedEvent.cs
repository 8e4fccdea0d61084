// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Events;

public class EntityDeletedEvent<T> where T : BaseEntity
{
    public EntityDeletedEvent(T entity)
    {
        Entity = entity;
    }

    public T Entity { get; }
}
