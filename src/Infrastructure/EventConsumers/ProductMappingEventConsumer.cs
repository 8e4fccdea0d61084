/*
 * Turns nop insert, update and delete events on six kinds of product join or child rows into
 * reindex requests for the product that owns them. Each handler reads ProductId from the event's
 * entity and passes it, with the entity type name as a label, to EnqueueProductAsync, which
 * forwards to the base EnqueueAsync. That base method skips ids of zero or less and does nothing
 * while the plugin is disabled. It also runs the queue write with any ambient transaction
 * suppressed, and logs failures instead of rethrowing them. All three event kinds are handled the
 * same way: every change queues the whole product, not the mapping row.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Core.Domain.Catalog;
using Nop.Core.Events;
using Nop.Services.Events;
using Nop.Services.Logging;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Search.Elastic.Infrastructure.EventConsumers
{
    /// <summary>
    /// Queues a product reindex when one of its mapping entities (categories,
    /// manufacturers, specification attributes, tag join rows, attribute
    /// combinations, or warehouse inventory) is inserted, updated, or deleted.
    /// </summary>
    public class ProductMappingEventConsumer : SyncEventConsumerBase,
        IConsumer<EntityInsertedEvent<ProductCategory>>,
        IConsumer<EntityUpdatedEvent<ProductCategory>>,
        IConsumer<EntityDeletedEvent<ProductCategory>>,
        IConsumer<EntityInsertedEvent<ProductManufacturer>>,
        IConsumer<EntityUpdatedEvent<ProductManufacturer>>,
        IConsumer<EntityDeletedEvent<ProductManufacturer>>,
        IConsumer<EntityInsertedEvent<ProductSpecificationAttribute>>,
        IConsumer<EntityUpdatedEvent<ProductSpecificationAttribute>>,
        IConsumer<EntityDeletedEvent<ProductSpecificationAttribute>>,
        IConsumer<EntityInsertedEvent<ProductProductTagMapping>>,
        IConsumer<EntityUpdatedEvent<ProductProductTagMapping>>,
        IConsumer<EntityDeletedEvent<ProductProductTagMapping>>,
        IConsumer<EntityInsertedEvent<ProductAttributeCombination>>,
        IConsumer<EntityUpdatedEvent<ProductAttributeCombination>>,
        IConsumer<EntityDeletedEvent<ProductAttributeCombination>>,
        IConsumer<EntityInsertedEvent<ProductWarehouseInventory>>,
        IConsumer<EntityUpdatedEvent<ProductWarehouseInventory>>,
        IConsumer<EntityDeletedEvent<ProductWarehouseInventory>>
    {
        /// <summary>
        /// Queue sink handed to the base EnqueueAsync on every call; this class never writes to it
        /// directly.
        /// </summary>
        private readonly IQueueWriter _queueWriter;

        /// <summary>
        /// Settings and both loggers go to the base class, which uses them for the Enabled gate,
        /// debug "Queued" messages and debounced error logging.
        /// </summary>
        public ProductMappingEventConsumer(
            ElasticSearchSettings elasticSearchSettings,
            ZENDATRALogger zendatraLogger,
            ILogger logger,
            IQueueWriter queueWriter)
            : base(elasticSearchSettings, zendatraLogger, logger)
        {
            _queueWriter = queueWriter;
        }

        /// <summary>
        /// Fixes the queue kind to Product, so every handler queues the owning product; source only
        /// shapes the log label, e.g. ProductId 42 from a category row gives "ProductCategory -&gt;
        /// Product 42".
        /// </summary>
        private Task EnqueueProductAsync(int productId, string source)
        {
            return EnqueueAsync(_queueWriter, QueueItemKind.Product, productId, source);
        }

        public Task HandleEventAsync(EntityInsertedEvent<ProductCategory> eventMessage)
        {
            // A null event or null entity turns into id 0, which the base EnqueueAsync treats as
            // nothing to queue, so the handler completes without throwing.
            return EnqueueProductAsync(eventMessage?.Entity?.ProductId ?? 0, nameof(ProductCategory));
        }

        public Task HandleEventAsync(EntityUpdatedEvent<ProductCategory> eventMessage)
        {
            return EnqueueProductAsync(eventMessage?.Entity?.ProductId ?? 0, nameof(ProductCategory));
        }

        public Task HandleEventAsync(EntityDeletedEvent<ProductCategory> eventMessage)
        {
            // The deleted row still carries its ProductId, so the product is queued again to
            // reflect that the category link is gone.
            return EnqueueProductAsync(eventMessage?.Entity?.ProductId ?? 0, nameof(ProductCategory));
        }

        public Task HandleEventAsync(EntityInsertedEvent<ProductManufacturer> eventMessage)
        {
            return EnqueueProductAsync(eventMessage?.Entity?.ProductId ?? 0, nameof(ProductManufacturer));
        }

        public Task HandleEventAsync(EntityUpdatedEvent<ProductManufacturer> eventMessage)
        {
            return EnqueueProductAsync(eventMessage?.Entity?.ProductId ?? 0, nameof(ProductManufacturer));
        }

        public Task HandleEventAsync(EntityDeletedEvent<ProductManufacturer> eventMessage)
        {
            return EnqueueProductAsync(eventMessage?.Entity?.ProductId ?? 0, nameof(ProductManufacturer));
        }

        public Task HandleEventAsync(EntityInsertedEvent<ProductSpecificationAttribute> eventMessage)
        {
            return EnqueueProductAsync(eventMessage?.Entity?.ProductId ?? 0, nameof(ProductSpecificationAttribute));
        }

        public Task HandleEventAsync(EntityUpdatedEvent<ProductSpecificationAttribute> eventMessage)
        {
            return EnqueueProductAsync(eventMessage?.Entity?.ProductId ?? 0, nameof(ProductSpecificationAttribute));
        }

        public Task HandleEventAsync(EntityDeletedEvent<ProductSpecificationAttribute> eventMessage)
        {
            return EnqueueProductAsync(eventMessage?.Entity?.ProductId ?? 0, nameof(ProductSpecificationAttribute));
        }

        /// <summary>
        /// Only the product-to-tag join row triggers a reindex in this class; changes to the tag
        /// entity itself do not reach these handlers.
        /// </summary>
        public Task HandleEventAsync(EntityInsertedEvent<ProductProductTagMapping> eventMessage)
        {
            return EnqueueProductAsync(eventMessage?.Entity?.ProductId ?? 0, nameof(ProductProductTagMapping));
        }

        public Task HandleEventAsync(EntityUpdatedEvent<ProductProductTagMapping> eventMessage)
        {
            return EnqueueProductAsync(eventMessage?.Entity?.ProductId ?? 0, nameof(ProductProductTagMapping));
        }

        public Task HandleEventAsync(EntityDeletedEvent<ProductProductTagMapping> eventMessage)
        {
            return EnqueueProductAsync(eventMessage?.Entity?.ProductId ?? 0, nameof(ProductProductTagMapping));
        }

        /// <summary>
        /// Attribute combination rows are keyed to their parent product, so a change to any
        /// combination queues the whole product.
        /// </summary>
        public Task HandleEventAsync(EntityInsertedEvent<ProductAttributeCombination> eventMessage)
        {
            return EnqueueProductAsync(eventMessage?.Entity?.ProductId ?? 0, nameof(ProductAttributeCombination));
        }

        public Task HandleEventAsync(EntityUpdatedEvent<ProductAttributeCombination> eventMessage)
        {
            return EnqueueProductAsync(eventMessage?.Entity?.ProductId ?? 0, nameof(ProductAttributeCombination));
        }

        public Task HandleEventAsync(EntityDeletedEvent<ProductAttributeCombination> eventMessage)
        {
            return EnqueueProductAsync(eventMessage?.Entity?.ProductId ?? 0, nameof(ProductAttributeCombination));
        }

        /// <summary>
        /// Each warehouse inventory row change enqueues on its own, so a save touching three
        /// warehouses of one product makes three enqueue calls; nothing in this class merges them.
        /// </summary>
        public Task HandleEventAsync(EntityInsertedEvent<ProductWarehouseInventory> eventMessage)
        {
            return EnqueueProductAsync(eventMessage?.Entity?.ProductId ?? 0, nameof(ProductWarehouseInventory));
        }

        public Task HandleEventAsync(EntityUpdatedEvent<ProductWarehouseInventory> eventMessage)
        {
            return EnqueueProductAsync(eventMessage?.Entity?.ProductId ?? 0, nameof(ProductWarehouseInventory));
        }

        public Task HandleEventAsync(EntityDeletedEvent<ProductWarehouseInventory> eventMessage)
        {
            // The same path as the insert and update handlers: the removed inventory row's
            // ProductId picks the product to requeue.
            return EnqueueProductAsync(eventMessage?.Entity?.ProductId ?? 0, nameof(ProductWarehouseInventory));
        }
    }
}
