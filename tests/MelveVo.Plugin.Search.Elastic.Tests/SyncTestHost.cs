using System.Text.Json;
using System.Text.Json.Nodes;
using LinqToDB;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using MelveVo.Plugin.Search.Elastic.Services.Query;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Tests;

/// <summary>
/// The plug-in's sync, index and queue services as its startup registers them, over a database and an
/// Elasticsearch stand-in of their own (use it as a class fixture), with the product document builder wrapped
/// so that a test can make it throw or wait. The kicker's background drain is left out, so that every queue run
/// is the test's own.
/// </summary>
public sealed class SyncTestHost : SyncDatabase, IDisposable
{
    private readonly ElasticStandInFixture _engine = new();
    private readonly IServiceScope _scope;

    public SyncTestHost()
    {
        Settings.ServerUrls = _engine.BaseUrl;
        IServiceCollection services = new ServiceCollection();
        foreach (var service in Services)
            services.Add(service);

        services.AddScoped<ISynonymService, SynonymService>();
        services.AddScoped<IIndexSchemaBuilder, IndexSchemaBuilder>();
        services.AddScoped<IIndexManager, IndexManager>();
        services.AddScoped<ProductDocumentBuilder>();
        services.AddScoped<IProductDocumentBuilder>(provider => new TestDocumentBuilder(provider.GetRequiredService<ProductDocumentBuilder>(), this));
        services.AddScoped<IQueueProcessor, QueueProcessor>();
        services.AddScoped<IRebuildService, RebuildService>();
        services.AddScoped<IReconcileService, ReconcileService>();
        services.AddScoped<IZeroResultLog, ZeroResultLog>();
        services.AddSingleton<ISyncKicker, IdleKicker>();
        _scope = services.BuildServiceProvider().CreateScope();

        var languages = Get<IRepository<Language>>();
        if (!languages.Table.Any())
            languages.InsertAsync(new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", Published = true }).GetAwaiter().GetResult();
    }

    /// <summary>Products whose documents the builder refuses to build.</summary>
    public HashSet<int> FailingProductIds { get; } = new();

    /// <summary>While set and not completed, building documents waits for it.</summary>
    public TaskCompletionSource Gate { get; set; }

    public new T Get<T>() => _scope.ServiceProvider.GetRequiredService<T>();

    public new void Dispose()
    {
        _engine.Dispose();
        base.Dispose();
    }

    /// <summary>Creates a new index generation and points the alias at it.</summary>
    public async Task ServeEmptyIndexAsync()
    {
        var indexManager = Get<IIndexManager>();
        var created = await indexManager.CreateIndexAsync(true);
        Assert.True(created.Success, created.Error);
        Assert.True(await indexManager.FinishBulkLoadAsync(created.IndexName));
        Assert.True(await indexManager.SwapAliasAsync(created.IndexName));
    }

    /// <summary>Makes every queued row due and runs the queue processor under the queue lock, as the schedule task does.</summary>
    public async Task<QueueRunResult> ProcessQueueAsync()
    {
        await Get<IRepository<ElasticQueueItem>>().Table.Set(item => item.NotBeforeUtc, DateTime.UtcNow.AddSeconds(-1)).UpdateAsync();
        QueueRunResult result = null;
        while (!await Get<ILocker>().PerformActionWithLockAsync(ElasticDefaults.QueueLockKey, TimeSpan.FromMinutes(1), async () => result = await Get<IQueueProcessor>().ProcessAsync()))
            await Task.Delay(100);
        return result;
    }

    /// <summary>The source of the product's document in the index the alias serves, or null.</summary>
    public async Task<string> GetDocumentAsync(int productId)
    {
        var body = new JsonObject { ["query"] = new JsonObject { ["term"] = new JsonObject { [IndexFields.ProductId] = productId } } };
        var response = await Get<IEngineClient>().SendAsync(EngineRequest.Post(Get<IIndexManager>().GetAliasName() + "/_search", body.ToJsonString()));
        Assert.True(response.IsSuccess, response.Body);
        var hits = JsonNode.Parse(response.Body)!["hits"]!["hits"]!.AsArray();
        return hits.Count == 0 ? null : hits[0]!["_source"]!.ToJsonString();
    }

    /// <summary>Waits until the rebuild is no longer running and returns its state.</summary>
    public async Task<RebuildState> WaitForRebuildAsync()
    {
        for (var wait = 0; wait < 300; wait++)
        {
            var state = await Get<IRebuildService>().GetStateAsync();
            if (state.Status != RebuildStatus.Running && !await Get<ILocker>().IsTaskRunningAsync(ElasticDefaults.RebuildLockKey))
                return state;
            await Task.Delay(100);
        }

        throw new TimeoutException("The rebuild did not finish.");
    }

    public async Task<Product> InsertProductAsync(string name, bool published = true, bool publishEvent = true)
    {
        var product = new Product { Name = name, Published = published, VisibleIndividually = true, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow };
        await Get<IRepository<Product>>().InsertAsync(product, publishEvent);
        return product;
    }

    private sealed class IdleKicker : ISyncKicker
    {
        public void Kick()
        {
        }
    }

    private sealed class TestDocumentBuilder(IProductDocumentBuilder inner, SyncTestHost host) : IProductDocumentBuilder
    {
        public async Task<IList<ProductDocument>> BuildAsync(IList<int> productIds, IndexMeta meta, CancellationToken cancellationToken = default)
        {
            if (host.Gate != null)
                await host.Gate.Task.WaitAsync(cancellationToken);
            var failing = productIds.FirstOrDefault(host.FailingProductIds.Contains);
            if (failing > 0)
                throw new InvalidOperationException($"Product {failing} cannot be built");
            return await inner.BuildAsync(productIds, meta, cancellationToken);
        }

        public Task<IList<int>> GetEligibleProductIdsAsync(int afterId, int take, CancellationToken cancellationToken = default) =>
            inner.GetEligibleProductIdsAsync(afterId, take, cancellationToken);

        public Task<int> CountEligibleProductsAsync(CancellationToken cancellationToken = default) =>
            inner.CountEligibleProductsAsync(cancellationToken);
    }
}
