/*
 * Turns inserts, updates and deletes of localized property values into re-index queue items for
 * the search plugin. Each handler passes the event's entity and a source label to one dispatcher,
 * which switches on the locale key group and, for most groups, reacts only to the one locale key
 * listed below. Specification-attribute custom values are resolved to their owning product through
 * a repository query before enqueueing. Other groups enqueue the entity Id directly through the
 * base class helper.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Events;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Search.Elastic.Infrastructure.EventConsumers;

public class LocalizedPropertyEventConsumer :
    SyncEventConsumerBase,
    IConsumer<EntityInsertedEvent<LocalizedProperty>>,
    IConsumer<EntityUpdatedEvent<LocalizedProperty>>,
    IConsumer<EntityDeletedEvent<LocalizedProperty>>
{
    /// <summary>
    /// Locale key that the category, manufacturer, product tag, specification attribute and
    /// specification attribute option groups must have; other localized fields of those entities
    /// are ignored.
    /// </summary>
    private const string NameLocaleKey = "Name";

    /// <summary>
    /// Only the localized custom value of a product specification mapping triggers a re-index of
    /// that mapping's product.
    /// </summary>
    private const string CustomValueLocaleKey = "CustomValue";

    private readonly IQueueWriter _queueWriter;

    private readonly IRepository<ProductSpecificationAttribute> _productSpecificationAttributeRepository;

    public LocalizedPropertyEventConsumer(
        ElasticSearchSettings elasticSearchSettings,
        ZENDATRALogger zendatraLogger,
        ILogger logger,
        IQueueWriter queueWriter,
        IRepository<ProductSpecificationAttribute> productSpecificationAttributeRepository)
        : base(elasticSearchSettings, zendatraLogger, logger)
    {
        _queueWriter = queueWriter;
        _productSpecificationAttributeRepository = productSpecificationAttributeRepository;
    }

    /// <summary>
    /// The comparison is ordinal and ignores case, so "name" and "NAME" both match NameLocaleKey.
    /// The LocaleKeyGroup in the switch below is matched case-sensitively.
    /// </summary>
    private static bool IsLocalizedMatch(LocalizedProperty localized, string expectedLocaleKey) =>
        string.Equals(localized.LocaleKey, expectedLocaleKey, StringComparison.OrdinalIgnoreCase);

    // ProductSpecificationAttribute.CustomValue localizations are keyed by the product-specification mapping Id;
    // we resolve the mapping's ProductId and enqueue the product.
    private Task EnqueueProductFromSpecificationMappingAsync(int mappingId, string source) =>
        RunSafeAsync(
            $"{source}: LocalizedPropertyEventConsumer.EnqueueProductFromSpecificationMapping(mapping {mappingId})",
            async () =>
            {
                // Projects only ProductId. When no mapping has this Id, the query yields the
                // default int 0.
                var productId = await _productSpecificationAttributeRepository.Table
                    .Where(mapping => mapping.Id == mappingId)
                    .Select(mapping => mapping.ProductId)
                    .FirstOrDefaultAsync();

                // A result of 0 means no mapping row was found, so nothing is enqueued.
                if (productId > 0)
                    await _queueWriter.EnqueueAsync(QueueItemKind.Product, productId);
            });

    private Task EnqueueAsync(LocalizedProperty? localized, string source)
    {
        // A null entity, which includes a null event passed through the handlers' ?., or a
        // non-positive EntityId gives nothing to re-index.
        if (localized == null || localized.EntityId <= 0)
            return Task.CompletedTask;

        // For example, group "Category", key "Name" and source "LocalizedProperty-Updated" give
        // "LocalizedProperty:Category.Name:LocalizedProperty-Updated".
        var sourceWithKey = $"LocalizedProperty:{localized.LocaleKeyGroup}.{localized.LocaleKey}:{source}";

        switch (localized.LocaleKeyGroup)
        {
            // Any localized field of a product re-indexes it, because LocaleKey is not checked
            // here.
            case nameof(Product):
                return EnqueueAsync(_queueWriter, QueueItemKind.Product, localized.EntityId, sourceWithKey);
            // EntityId here is the mapping Id, not a product Id, so it must be resolved before
            // enqueueing.
            case nameof(ProductSpecificationAttribute):
                if (!IsLocalizedMatch(localized, CustomValueLocaleKey))
                    return Task.CompletedTask;
                return EnqueueProductFromSpecificationMappingAsync(localized.EntityId, sourceWithKey);
            case nameof(Category):
                if (!IsLocalizedMatch(localized, NameLocaleKey))
                    return Task.CompletedTask;
                return EnqueueAsync(_queueWriter, QueueItemKind.Category, localized.EntityId, sourceWithKey);
            case nameof(Manufacturer):
                if (!IsLocalizedMatch(localized, NameLocaleKey))
                    return Task.CompletedTask;
                return EnqueueAsync(_queueWriter, QueueItemKind.Manufacturer, localized.EntityId, sourceWithKey);
            case nameof(ProductTag):
                if (!IsLocalizedMatch(localized, NameLocaleKey))
                    return Task.CompletedTask;
                return EnqueueAsync(_queueWriter, QueueItemKind.ProductTag, localized.EntityId, sourceWithKey);
            case nameof(SpecificationAttribute):
                if (!IsLocalizedMatch(localized, NameLocaleKey))
                    return Task.CompletedTask;
                return EnqueueAsync(_queueWriter, QueueItemKind.SpecificationAttribute, localized.EntityId, sourceWithKey);
            case nameof(SpecificationAttributeOption):
                if (!IsLocalizedMatch(localized, NameLocaleKey))
                    return Task.CompletedTask;
                return EnqueueAsync(_queueWriter, QueueItemKind.SpecificationAttributeOption, localized.EntityId, sourceWithKey);
            // Localizations of any other group are ignored.
            default:
                return Task.CompletedTask;
        }
    }

    /// <summary>
    /// All three events take the same path and differ only in the source label, so a deleted
    /// localization also re-enqueues its owner.
    /// </summary>
    public Task HandleEventAsync(EntityInsertedEvent<LocalizedProperty> eventMessage) =>
        EnqueueAsync(eventMessage?.Entity, "LocalizedProperty-Inserted");

    public Task HandleEventAsync(EntityUpdatedEvent<LocalizedProperty> eventMessage) =>
        EnqueueAsync(eventMessage?.Entity, "LocalizedProperty-Updated");

    public Task HandleEventAsync(EntityDeletedEvent<LocalizedProperty> eventMessage) =>
        EnqueueAsync(eventMessage?.Entity, "LocalizedProperty-Deleted");
}
