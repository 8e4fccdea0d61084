/*
 * Registers the search add-on's services at startup. The connection pool, circuit breaker and sync
 * kicker are singletons shared by all requests, and everything else gets one instance per request
 * scope. The listing filter is added to every MVC action. The final step replaces the store's
 * product service registration, so it must run after every other registration.
 */
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Catalog;
using MelveVo.Plugin.Search.Elastic.Services.Diagnostics;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using MelveVo.Plugin.Search.Elastic.Services.Listing;
using MelveVo.Plugin.Search.Elastic.Services.Query;
using MelveVo.Plugin.Search.Elastic.Services.Sorting;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Search.Elastic.Infrastructure;

public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        //search engine components
        services.AddSingleton<EngineConnectionPool>();
        // A single instance serves every request, so any state it holds lasts for the whole
        // application.
        services.AddSingleton<CircuitBreaker>();
        services.AddScoped<IEngineClient, EngineClient>();
        services.AddScoped<IIndexSchemaBuilder, IndexSchemaBuilder>();
        services.AddScoped<IIndexManager, IndexManager>();
        services.AddScoped<IProductDocumentBuilder, ProductDocumentBuilder>();
        services.AddScoped<IElasticStateStore, ElasticStateStore>();
        services.AddScoped<IQueueWriter, QueueWriter>();
        services.AddScoped<IQueueProcessor, QueueProcessor>();
        services.AddSingleton<ISyncKicker, SyncKicker>();
        services.AddScoped<IRebuildService, RebuildService>();
        services.AddScoped<IReconcileService, ReconcileService>();
        services.AddScoped<IStatsService, StatsService>();
        services.AddScoped<IDocStateGuard, DocStateGuard>();
        services.AddScoped<IBackgroundJobRunner, BackgroundJobRunner>();
        services.AddScoped<ISearchEngineService, SearchEngineService>();
        services.AddScoped<ISynonymService, SynonymService>();
        services.AddScoped<IZeroResultLog, ZeroResultLog>();
        // Registered by its concrete type and scoped, so the filter and the services in the same
        // request all receive the same instance.
        services.AddScoped<ListingContext>();
        services.AddScoped<ISortCatalog, SortCatalog>();
        services.AddScoped<ISqlSortExecutor, SqlSortExecutor>();
        // Added globally, so it runs on every MVC action. Order 1000 places it after filters with
        // lower order values.
        services.Configure<MvcOptions>(options => options.Filters.Add<ListingActionFilter>(order: 1000));
        services.AddScoped<SearchConsoleService>();
        services.AddScoped<GoldenSetRunner>();
        services.AddScoped<ParityHarness>();
        services.AddScoped<TestDataPlugin>();
        // Built by a factory with the argument true, and one instance is created per scope.
        services.AddScoped(_ => new ZENDATRALogger(true));
        // Looks up the product service registration already in the collection at this moment, so
        // it depends on the store's own registration having been added earlier.
        ProductServiceDecoration.Decorate(services);
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// nopCommerce runs startup classes in ascending Order, so this high value runs after the core
    /// startups.
    /// </summary>
    public int Order => 30010;
}
