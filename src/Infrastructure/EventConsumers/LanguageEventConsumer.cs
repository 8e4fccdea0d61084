/*
 * Responds to language inserts, updates and deletes by writing a rebuild-required marker to the
 * Elastic state store, with the write wrapped by the base class's RunSafeAsync. An insert also
 * drops cached language entries and runs InstallLocaleResources.UpdateAsync outside any ambient
 * transaction, after the marker has been written. Exceptions in that resource step are caught and
 * logged, and any failure of the logging itself is swallowed.
 */
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Core.Caching;
using Nop.Core.Domain.Localization;
using Nop.Core.Events;
using Nop.Services.Events;
using Nop.Services.Logging;
using System.Globalization;
using System.Transactions;

namespace MelveVo.Plugin.Search.Elastic.Infrastructure.EventConsumers;

/// <summary>
/// Marks the index for a rebuild when a language is created, updated or deleted, and adds the plug-in's texts to a new language.
/// </summary>
public class LanguageEventConsumer(
    ElasticSearchSettings elasticSearchSettings,
    ZENDATRALogger zendatraLogger,
    ILogger logger,
    IElasticStateStore elasticStateStore,
    IStaticCacheManager staticCacheManager) : SyncEventConsumerBase(elasticSearchSettings, zendatraLogger, logger),
 IConsumer<EntityInsertedEvent<Language>>,
 IConsumer<EntityUpdatedEvent<Language>>,
 IConsumer<EntityDeletedEvent<Language>>
{
 private readonly IElasticStateStore _elasticStateStore = elasticStateStore;
 private readonly IStaticCacheManager _staticCacheManager = staticCacheManager;

 private async Task HandleLanguageChangedAsync(Language? language, string actionName)
 {
  if (language == null)
   return;

  await RunSafeAsync($"Language {language.Id} {actionName}", async () =>
  {
   // The stored value is a round-trip ("O") UTC timestamp and the reason tag, joined by "|".
   await _elasticStateStore.SetAsync(
    ElasticDefaults.StateRebuildRequired,
    $"{DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)}|language-scope-change");
  });
 }

 private async Task RefreshMissingLanguageLocaleResourcesAsync(Language language)
 {
  try
  {
   // Suppress keeps this work out of any ambient transaction. Enabled lets the scope flow across
   // the awaits inside it, which a scope without async flow does not allow.
   using (new TransactionScope(
    TransactionScopeOption.Suppress,
    TransactionScopeAsyncFlowOption.Enabled))
   {
    // Clears cached language entries before the update, so it does not work from a list cached
    // before the insert.
    await _staticCacheManager.RemoveByPrefixAsync(NopEntityCacheDefaults<Language>.AllPrefix);
    await InstallLocaleResources.UpdateAsync();
   }

   if (_elasticSearchSettings.showDebugInfo)
    await _zendatraLogger.LogMessageAsync($"Language-scope plugin resources reconciled for language {language.Id}.");
  }
  catch (Exception ex)
  {
   // The nested try with an empty catch keeps a failing logger from throwing out of the event
   // handler.
   try
   {
    if (_elasticSearchSettings.showDebugInfo)
     await _zendatraLogger.LogMessageAsync($"Language-scope plugin resources reconciliation failed for language {language.Id}.{Environment.NewLine}{ex}");

    await _logger.ErrorAsync($"{PluginLog.SystemName}: failed to reconcile plugin resources for language {language.Id}: {ex.Message}", ex);
   }
   catch
   {
   }
  }
 }

 public async Task HandleEventAsync(EntityInsertedEvent<Language> eventMessage)
 {
  await HandleLanguageChangedAsync(eventMessage?.Entity, "created");
  // Only inserts reconcile resources. A null entity skips both steps.
  if (eventMessage?.Entity is not null)
   await RefreshMissingLanguageLocaleResourcesAsync(eventMessage.Entity);
 }

 /// <summary>
 /// Handles a changed eventMessage.
 /// </summary>
 public Task HandleEventAsync(EntityUpdatedEvent<Language> eventMessage) => HandleLanguageChangedAsync(eventMessage?.Entity, "updated");
 /// <summary>
 /// Handles a changed eventMessage.
 /// </summary>
 public Task HandleEventAsync(EntityDeletedEvent<Language> eventMessage) => HandleLanguageChangedAsync(eventMessage?.Entity, "deleted");
}
