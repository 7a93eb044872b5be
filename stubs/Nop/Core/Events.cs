// Stand-in for nopCommerce's Nop.Core.Events: the entity events the repository publishes.
namespace Nop.Core.Events
{
    /// <summary>
    /// An entity was inserted.
    /// </summary>
    public class EntityInsertedEvent<T> where T : BaseEntity
    {
        public EntityInsertedEvent(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }

    /// <summary>
    /// An entity was updated.
    /// </summary>
    public class EntityUpdatedEvent<T> where T : BaseEntity
    {
        public EntityUpdatedEvent(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }

    /// <summary>
    /// An entity was deleted.
    /// </summary>
    public class EntityDeletedEvent<T> where T : BaseEntity
    {
        public EntityDeletedEvent(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }
}
