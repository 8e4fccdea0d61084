// Stand-in for the nopCommerce web application: it does the store's part for the plug-in and no more.
using Host;
using MelveVo.Plugin.Search.Elastic.Data;
using Nop.Core.Infrastructure;
using Nop.Data.Migrations;

var builder = WebApplication.CreateBuilder(args);
var connectionString = builder.Configuration.GetConnectionString("Nop");

// The database, the store's tables, then the plug-in's tables through its own migration.
MigrationManager.CreateDatabase(connectionString);
MigrationManager.ApplyUpMigrations(connectionString, typeof(HostSchemaMigration).Assembly, MigrationProcessType.Installation);
MigrationManager.ApplyUpMigrations(connectionString, typeof(SchemaMigration).Assembly, MigrationProcessType.Installation);

// The store's services, then the plug-in's startup, consumers, controllers, views and schedule tasks.
// As in the store, code outside a request may resolve request-scoped services from the root.
builder.Host.UseDefaultServiceProvider(options => options.ValidateScopes = false);
builder.Services.AddStore(builder.Configuration, builder.Environment.ContentRootPath);

var app = builder.Build();
EngineContext.Current.ServiceProvider = app.Services;

// The seed catalogue for an empty database, then the plug-in's install at the first start.
await app.Services.SeedCatalogAsync(Path.Combine(builder.Environment.ContentRootPath, "seed.json"));
await StoreHost.InstallPluginsAsync(app.Services);

app.MapStore();
app.MapCatalogEndpoints();

app.Run();
