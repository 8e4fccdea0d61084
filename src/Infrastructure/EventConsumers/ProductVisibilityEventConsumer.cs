/*
 * Requeues a product when a StoreMapping or AclRecord row that points at it is inserted, updated
 * or deleted. These rows name their target by EntityName and EntityId rather than by a product
 * key. Each handler passes both values to EnqueueProductIfMappingApplicableAsync, which continues
 * only when the name is "Product". The actual write then goes through the base EnqueueAsync, with
 * the same id check, Enabled gate and failure logging as the other consumers.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Services.Events;
using Nop.Services.Logging;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Search.Elastic.Infrastructure.EventConsumers
{
    /// <summary>
    /// Listens for Acl/Store mapping changes on Product entities and queues
    /// the affected product for reindexing. Mappings of other entities are
    /// ignored here.
    /// </summary>
    public class ProductVisibilityEventConsumer : SyncEventConsumerBase,
        IConsumer<EntityInsertedEvent<StoreMapping>>,
        IConsumer<EntityUpdatedEvent<StoreMapping>>,
        IConsumer<EntityDeletedEvent<StoreMapping>>,
        IConsumer<EntityInsertedEvent<AclRecord>>,
        IConsumer<EntityUpdatedEvent<AclRecord>>,
        IConsumer<EntityDeletedEvent<AclRecord>>
    {
        /// <summary>
        /// Queue sink passed to the base EnqueueAsync; only used after the entity-name filter
        /// passes.
        /// </summary>
        private readonly IQueueWriter _queueWriter;

        public ProductVisibilityEventConsumer(
            ElasticSearchSettings elasticSearchSettings,
            ZENDATRALogger zendatraLogger,
            ILogger logger,
            IQueueWriter queueWriter)
            : base(elasticSearchSettings, zendatraLogger, logger)
        {
            _queueWriter = queueWriter;
        }

        /// <summary>
        /// The comparison is ordinal and case-insensitive, so "product" also matches, while a null
        /// name fails it. For example, EntityName "Category" with id 5 is skipped, but "Product"
        /// with id 5 is logged as "StoreMapping -&gt; Product 5".
        /// </summary>
        private Task EnqueueProductIfMappingApplicableAsync(string entityName, int entityId, string source)
        {
            if (!string.Equals(entityName, nameof(Product), StringComparison.OrdinalIgnoreCase))
                return Task.CompletedTask;

            // EntityId is the id of the mapped product, not of the mapping row, so it goes
            // straight in as the product to requeue.
            return EnqueueAsync(_queueWriter, QueueItemKind.Product, entityId, source);
        }

        public Task HandleEventAsync(EntityInsertedEvent<StoreMapping> eventMessage)
        {
            // A null event or entity gives a null name and id 0; either one on its own is enough
            // to stop the enqueue.
            return EnqueueProductIfMappingApplicableAsync(eventMessage?.Entity?.EntityName,
                eventMessage?.Entity?.EntityId ?? 0,
                nameof(StoreMapping));
        }

        public Task HandleEventAsync(EntityUpdatedEvent<StoreMapping> eventMessage)
        {
            return EnqueueProductIfMappingApplicableAsync(eventMessage?.Entity?.EntityName,
                eventMessage?.Entity?.EntityId ?? 0,
                nameof(StoreMapping));
        }

        public Task HandleEventAsync(EntityDeletedEvent<StoreMapping> eventMessage)
        {
            return EnqueueProductIfMappingApplicableAsync(eventMessage?.Entity?.EntityName,
                eventMessage?.Entity?.EntityId ?? 0,
                nameof(StoreMapping));
        }

        public Task HandleEventAsync(EntityInsertedEvent<AclRecord> eventMessage)
        {
            return EnqueueProductIfMappingApplicableAsync(eventMessage?.Entity?.EntityName,
                eventMessage?.Entity?.EntityId ?? 0,
                nameof(AclRecord));
        }

        public Task HandleEventAsync(EntityUpdatedEvent<AclRecord> eventMessage)
        {
            return EnqueueProductIfMappingApplicableAsync(eventMessage?.Entity?.EntityName,
                eventMessage?.Entity?.EntityId ?? 0,
                nameof(AclRecord));
        }

        /// <summary>
        /// The deleted ACL row still names its target, so removing a restriction requeues the
        /// product just as adding one does.
        /// </summary>
        public Task HandleEventAsync(EntityDeletedEvent<AclRecord> eventMessage)
        {
            return EnqueueProductIfMappingApplicableAsync(eventMessage?.Entity?.EntityName,
                eventMessage?.Entity?.EntityId ?? 0,
                nameof(AclRecord));
        }
    }
}
