// Stand-in for the nopCommerce web application: it does the store's part for the plug-in and no more.
using MelveVo.Plugin.Search.Elastic.Data;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Core.Infrastructure;
using Nop.Data.Migrations;
using Nop.Web.Framework.Infrastructure.Extensions;

var builder = WebApplication.CreateBuilder(args);
var connectionString = builder.Configuration.GetConnectionString("Nop");

// The database, the store's tables, then the plug-in's tables through its own migration.
MigrationManager.CreateDatabase(connectionString);
MigrationManager.ApplyUpMigrations(connectionString, typeof(HostSchemaMigration).Assembly, MigrationProcessType.Installation);
MigrationManager.ApplyUpMigrations(connectionString, typeof(SchemaMigration).Assembly, MigrationProcessType.Installation);

builder.Services.AddNopServices(builder.Configuration, builder.Environment.ContentRootPath);

// The event consumers of the store and the plug-in, found by scanning for IConsumer<> as the store does.
builder.Services.AddConsumers();

// The plug-in's sync services that its catalogue consumers use, as its startup registers them.
builder.Services.AddScoped(_ => new ZENDATRALogger(true));
builder.Services.AddScoped<IElasticStateStore, ElasticStateStore>();
builder.Services.AddScoped<IQueueWriter, QueueWriter>();
builder.Services.AddSingleton<ISyncKicker, SyncKicker>();
builder.Services.AddScoped<IDocStateGuard, DocStateGuard>();

var app = builder.Build();
EngineContext.Current.ServiceProvider = app.Services;

app.MapGet("/", () => "Store host is running.");

// The seed catalogue for an empty database, and the product endpoint that changes the catalogue.
await app.Services.SeedCatalogAsync(Path.Combine(builder.Environment.ContentRootPath, "seed.json"));
app.MapCatalogEndpoints();

app.Run();
