// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Events;

public class EntityInsertedEvent<T> where T : BaseEntity
{
    public EntityInsertedEvent(T entity)
    {
        Entity = entity;
    }

    public T Entity { get; }
}
