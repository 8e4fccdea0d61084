/*
 * Queues products for re-indexing whenever a product is inserted, updated or deleted, and also
 * queues its parent grouped product when it has one. The three handlers pass the event's entity
 * and a source label to one private method, which enqueues through the base class helper.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Core.Domain.Catalog;
using Nop.Core.Events;
using Nop.Services.Events;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Search.Elastic.Infrastructure.EventConsumers;

public class ProductEventConsumer :
    SyncEventConsumerBase,
    IConsumer<EntityInsertedEvent<Product>>,
    IConsumer<EntityUpdatedEvent<Product>>,
    IConsumer<EntityDeletedEvent<Product>>
{
    private readonly IQueueWriter _queueWriter;

    public ProductEventConsumer(ElasticSearchSettings elasticSearchSettings, ZENDATRALogger zendatraLogger, ILogger logger,
        IQueueWriter queueWriter)
        : base(elasticSearchSettings, zendatraLogger, logger)
    {
        _queueWriter = queueWriter;
    }

    // When a product is inserted/updated/deleted – re-index the product and also its parent
    // grouped product.
    private async Task EnqueueAsync(Product? product, string source)
    {
        // A null entity, including one from a null event passed through the handlers' ?., enqueues
        // nothing.
        if (product == null) return;

        await EnqueueAsync(_queueWriter, QueueItemKind.Product, product.Id, source);

        // For example, product 12 with ParentGroupedProductId 5 queues 12 as "Product-Updated" and
        // then 5 as "Product-Updated/parent". A value of 0 means no parent, and a product that
        // names itself as parent is not queued twice.
        if (product.ParentGroupedProductId > 0 && product.ParentGroupedProductId != product.Id)
            await EnqueueAsync(_queueWriter, QueueItemKind.Product, product.ParentGroupedProductId,
                source + "/parent");
    }

    public Task HandleEventAsync(EntityInsertedEvent<Product> eventMessage) =>
        EnqueueAsync(eventMessage?.Entity, "Product-Inserted");

    public Task HandleEventAsync(EntityUpdatedEvent<Product> eventMessage) =>
        EnqueueAsync(eventMessage?.Entity, "Product-Updated");

    public Task HandleEventAsync(EntityDeletedEvent<Product> eventMessage) =>
        EnqueueAsync(eventMessage?.Entity, "Product-Deleted");
}
