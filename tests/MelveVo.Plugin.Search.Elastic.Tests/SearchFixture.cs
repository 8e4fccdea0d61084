/*
 * Fixture for search tests, built once over its own database and engine instance. It enables the
 * plug-in's default settings against the engine's URL with debug info and fixed sort option lists,
 * registers that object as a singleton and builds the provider. It then seeds a language, a store,
 * a guest customer, one category and three products, two of them with best-seller scores. Finally
 * it creates an index, finishes its bulk load and swaps the alias onto it. Tests reach the same
 * Settings instance the services were given.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Tests;

/// <summary>
/// The plug-in as its startup joins it to the store, over a database of its own with a small catalogue,
/// and the Elasticsearch stand-in serving an index the plug-in created.
/// </summary>
public sealed class SearchFixture : IAsyncLifetime
{
    /// <summary>
    /// Created here rather than as class fixtures, so this fixture owns both and disposes them.
    /// </summary>
    private readonly TestDatabase _database = new();
    private readonly ElasticStandInFixture _engine = new();

    public ElasticSearchSettings Settings { get; } = ElasticSearchPlugin.CreateDefaultSettings();

    public ServiceProvider Provider { get; private set; }

    public async Task InitializeAsync()
    {
        Settings.Enabled = true;
        Settings.ServerUrls = _engine.BaseUrl;
        Settings.showDebugInfo = true;
        Settings.SearchSortOptions = "0,5,6";
        Settings.CategorySortOptions = "0,5,100,103";
        Settings.ManufacturerSortOptions = "0,103,104,5";
        // The store's services with the plug-in's startup (TestDatabase), these settings in place of the stored ones.
        _database.Services.AddSingleton(Settings);
        Provider = _database.Services.BuildServiceProvider();
        // ??= keeps a provider that another fixture already set, so only the first one built is
        // used.
        EngineContext.Current.ServiceProvider ??= Provider;

        await InsertAsync(new Language { Name = "English", LanguageCulture = "en-US", Published = true });
        await InsertAsync(new Store { Name = "Store" });
        // The one customer is mapped to the role whose system name is the host's guest role name.
        var guests = await InsertAsync(new CustomerRole { Name = "Guests", SystemName = NopCustomerDefaults.GuestsRoleName, Active = true });
        var guest = await InsertAsync(new Customer { Active = true, CustomerGuid = Guid.NewGuid() });
        await InsertAsync(new CustomerCustomerRoleMapping { CustomerId = guest.Id, CustomerRoleId = guests.Id });
        var shoes = await InsertAsync(new Category { Name = "Shoes", Published = true });
        // All three products go into Shoes. Green hat has score 0 and so gets no stats row.
        foreach (var (name, score) in new[] { ("Red shoe", 5m), ("Blue shoe", 9m), ("Green hat", 0m) })
        {
            var product = await InsertAsync(new Product
            {
                Name = name, Published = true, VisibleIndividually = true, ProductTypeId = (int)ProductType.SimpleProduct,
                Price = 10, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
            });
            await InsertAsync(new ProductCategory { ProductId = product.Id, CategoryId = shoes.Id });
            if (score > 0)
                await InsertAsync(new ElasticProductStats { ProductId = product.Id, BestSellerScore = score, UpdatedOnUtc = DateTime.UtcNow });
        }

        using var scope = Provider.CreateScope();
        var indexManager = scope.ServiceProvider.GetRequiredService<IIndexManager>();
        var created = await indexManager.CreateIndexAsync(false);
        // The create result's Error is the assertion message, shown if creation fails.
        Assert.True(created.Success, created.Error);
        Assert.True(await indexManager.FinishBulkLoadAsync(created.IndexName));
        // Bulk load is finished before the alias is swapped, and the alias moves only after both
        // earlier steps succeed.
        Assert.True(await indexManager.SwapAliasAsync(created.IndexName));
    }

    public async Task<T> InsertAsync<T>(T entity) where T : Nop.Core.BaseEntity
    {
        // The false argument skips the entity events, so seeding queues nothing. The entity is
        // returned with the id the insert gave it.
        await Provider.GetRequiredService<IRepository<T>>().InsertAsync(entity, false);
        return entity;
    }

    public Task DisposeAsync()
    {
        // Provider is null if InitializeAsync failed before building it, hence the null check.
        Provider?.Dispose();
        _engine.Dispose();
        _database.Dispose();
        return Task.CompletedTask;
    }
}
