// Stand-in for the nopCommerce web application: it does the store's part for the plug-in and no more.
using MelveVo.Plugin.Search.Elastic.Data;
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

var app = builder.Build();
EngineContext.Current.ServiceProvider = app.Services;

app.MapGet("/", () => "Store host is running.");

app.Run();
