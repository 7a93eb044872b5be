// Stand-in for nopCommerce's Nop.Data repository: linq2db on SQLite, publishing the entity events.
using System.Linq.Expressions;
using LinqToDB;
using LinqToDB.Data;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Events;
using Nop.Data.Mapping;
using Nop.Services.Events;

namespace Nop.Data
{
    /// <summary>
    /// Entity repository.
    /// </summary>
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }

        /// <param name="getCacheKey">Not used: the stand-in reads every entity from the database.</param>
        /// <param name="includeDeleted">Not used: deleted entities are always included.</param>
        Task<TEntity> GetByIdAsync(int? id, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true);

        Task InsertAsync(TEntity entity, bool publishEvent = true);

        Task UpdateAsync(TEntity entity, bool publishEvent = true);

        Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);

        Task DeleteAsync(TEntity entity, bool publishEvent = true);

        /// <returns>The number of deleted rows; no events are published</returns>
        Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);

        Task TruncateAsync(bool resetIdentity = false);
    }

    /// <summary>
    /// Entity repository over linq2db.
    /// </summary>
    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly IDataContext _dataContext;
        private readonly IEventPublisher _eventPublisher;

        public EntityRepository(IDataContext dataContext, IEventPublisher eventPublisher)
        {
            NopMappingSchema.Ensure<TEntity>();
            _dataContext = dataContext;
            _eventPublisher = eventPublisher;
        }

        public IQueryable<TEntity> Table => _dataContext.GetTable<TEntity>();

        public async Task<TEntity> GetByIdAsync(int? id, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true)
        {
            return id is null or 0 ? null : await Table.FirstOrDefaultAsync(entity => entity.Id == id);
        }

        public async Task InsertAsync(TEntity entity, bool publishEvent = true)
        {
            entity.Id = await _dataContext.InsertWithInt32IdentityAsync(entity);

            if (publishEvent)
                await _eventPublisher.PublishAsync(new EntityInsertedEvent<TEntity>(entity));
        }

        public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
        {
            await _dataContext.UpdateAsync(entity);

            if (publishEvent)
                await _eventPublisher.PublishAsync(new EntityUpdatedEvent<TEntity>(entity));
        }

        public async Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            foreach (var entity in entities)
                await UpdateAsync(entity, publishEvent);
        }

        public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
        {
            // Always removes the row. nopCommerce's repository instead marks soft-deletable
            // entities, such as products and categories, as deleted and updates them.
            await _dataContext.DeleteAsync(entity);

            if (publishEvent)
                await _eventPublisher.PublishAsync(new EntityDeletedEvent<TEntity>(entity));
        }

        public Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return _dataContext.GetTable<TEntity>().Where(predicate).DeleteAsync();
        }

        public Task TruncateAsync(bool resetIdentity = false)
        {
            return _dataContext.GetTable<TEntity>().TruncateAsync(resetIdentity);
        }
    }
}
