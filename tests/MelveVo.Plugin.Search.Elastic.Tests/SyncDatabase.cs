using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using MelveVo.Plugin.Search.Elastic.Services.Query;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Microsoft.Extensions.DependencyInjection;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace MelveVo.Plugin.Search.Elastic.Tests;

/// <summary>
/// A database of its own with the store's services, the plug-in's sync services as its startup registers
/// them and the event consumers found as the host finds them; the plug-in is enabled.
/// </summary>
public class SyncDatabase : TestDatabase
{
    public SyncDatabase()
    {
        Services.AddSingleton(Settings);
        Services.AddSingleton<EngineConnectionPool>();
        Services.AddSingleton<CircuitBreaker>();
        Services.AddScoped<IEngineClient, EngineClient>();
        Services.AddScoped<IIndexSchemaBuilder, IndexSchemaBuilder>();
        Services.AddScoped<IIndexManager, IndexManager>();
        Services.AddScoped<ISynonymService, SynonymService>();
        Services.AddScoped<IElasticStateStore, ElasticStateStore>();
        Services.AddScoped<IQueueWriter, QueueWriter>();
        Services.AddSingleton<ISyncKicker, SyncKicker>();
        Services.AddScoped<IStatsService, StatsService>();
        Services.AddScoped<IDocStateGuard, DocStateGuard>();
        Services.AddScoped<IBackgroundJobRunner, BackgroundJobRunner>();
        Services.AddScoped(_ => new ZENDATRALogger(true));
        Services.AddConsumers();
        Provider = Services.BuildServiceProvider();
    }

    public ElasticSearchSettings Settings { get; } = new() { Enabled = true };

    public ServiceProvider Provider { get; }

    public T Get<T>() => Provider.CreateScope().ServiceProvider.GetRequiredService<T>();
}
