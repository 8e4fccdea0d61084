using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Core.Domain.Catalog;
using Nop.Core.Events;
using Nop.Services.Events;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Search.Elastic.Infrastructure.EventConsumers;

/// <summary>
/// Queues a reindex of the products under a category, manufacturer, tag, specification attribute or option that is updated or deleted.
/// </summary>
public class CatalogEntityEventConsumer(
    ElasticSearchSettings elasticSearchSettings,
    ZENDATRALogger zendatraLogger,
    ILogger logger,
    IQueueWriter queueWriter) : SyncEventConsumerBase(elasticSearchSettings, zendatraLogger, logger),
 IConsumer<EntityUpdatedEvent<Category>>,
 IConsumer<EntityDeletedEvent<Category>>,
 IConsumer<EntityUpdatedEvent<Manufacturer>>,
 IConsumer<EntityDeletedEvent<Manufacturer>>,
 IConsumer<EntityUpdatedEvent<ProductTag>>,
 IConsumer<EntityDeletedEvent<ProductTag>>,
 IConsumer<EntityUpdatedEvent<SpecificationAttribute>>,
 IConsumer<EntityDeletedEvent<SpecificationAttribute>>,
 IConsumer<EntityUpdatedEvent<SpecificationAttributeOption>>,
 IConsumer<EntityDeletedEvent<SpecificationAttributeOption>>
{
 private readonly IQueueWriter _queueWriter = queueWriter;

 /// <summary>
 /// Queues the category for reindexing when it is updated.
 /// </summary>
 public async Task HandleEventAsync(EntityUpdatedEvent<Category> eventMessage) => await EnqueueAsync(_queueWriter,QueueItemKind.Category, eventMessage?.Entity?.Id ?? 0, nameof(Category));
 /// <summary>
 /// Queues the category for reindexing when it is deleted.
 /// </summary>
 public async Task HandleEventAsync(EntityDeletedEvent<Category> eventMessage) => await EnqueueAsync(_queueWriter,QueueItemKind.Category, eventMessage?.Entity?.Id ?? 0, nameof(Category));
 /// <summary>
 /// Queues the manufacturer for reindexing when it is updated.
 /// </summary>
 public async Task HandleEventAsync(EntityUpdatedEvent<Manufacturer> eventMessage) => await EnqueueAsync(_queueWriter,QueueItemKind.Manufacturer, eventMessage?.Entity?.Id ?? 0, nameof(Manufacturer));
 /// <summary>
 /// Queues the manufacturer for reindexing when it is deleted.
 /// </summary>
 public async Task HandleEventAsync(EntityDeletedEvent<Manufacturer> eventMessage) => await EnqueueAsync(_queueWriter,QueueItemKind.Manufacturer, eventMessage?.Entity?.Id ?? 0, nameof(Manufacturer));
 /// <summary>
 /// Queues the product tag for reindexing when it is updated.
 /// </summary>
 public async Task HandleEventAsync(EntityUpdatedEvent<ProductTag> eventMessage) => await EnqueueAsync(_queueWriter,QueueItemKind.ProductTag, eventMessage?.Entity?.Id ?? 0, nameof(ProductTag));
 /// <summary>
 /// Queues the product tag for reindexing when it is deleted.
 /// </summary>
 public async Task HandleEventAsync(EntityDeletedEvent<ProductTag> eventMessage) => await EnqueueAsync(_queueWriter,QueueItemKind.ProductTag, eventMessage?.Entity?.Id ?? 0, nameof(ProductTag));
 /// <summary>
 /// Queues the specification attribute for reindexing when it is updated.
 /// </summary>
 public async Task HandleEventAsync(EntityUpdatedEvent<SpecificationAttribute> eventMessage) => await EnqueueAsync(_queueWriter,QueueItemKind.SpecificationAttribute, eventMessage?.Entity?.Id ?? 0, nameof(SpecificationAttribute));
 /// <summary>
 /// Queues the specification attribute for reindexing when it is deleted.
 /// </summary>
 public async Task HandleEventAsync(EntityDeletedEvent<SpecificationAttribute> eventMessage) => await EnqueueAsync(_queueWriter,QueueItemKind.SpecificationAttribute, eventMessage?.Entity?.Id ?? 0, nameof(SpecificationAttribute));
 /// <summary>
 /// Queues the specification attribute option for reindexing when it is updated.
 /// </summary>
 public async Task HandleEventAsync(EntityUpdatedEvent<SpecificationAttributeOption> eventMessage) => await EnqueueAsync(_queueWriter,QueueItemKind.SpecificationAttributeOption, eventMessage?.Entity?.Id ?? 0, nameof(SpecificationAttributeOption));
 /// <summary>
 /// Queues the specification attribute option for reindexing when it is deleted.
 /// </summary>
 public async Task HandleEventAsync(EntityDeletedEvent<SpecificationAttributeOption> eventMessage) => await EnqueueAsync(_queueWriter,QueueItemKind.SpecificationAttributeOption, eventMessage?.Entity?.Id ?? 0, nameof(SpecificationAttributeOption));
}
