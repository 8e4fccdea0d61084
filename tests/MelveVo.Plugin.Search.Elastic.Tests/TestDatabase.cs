using Host;
using MelveVo.Plugin.Search.Elastic.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data.Migrations;
using Nop.Web.Framework.Infrastructure.Extensions;
using Npgsql;

// The host's services are reached through one shared engine context, and the debug log and the zero-result log
// are shared too: test classes run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Search.Elastic.Tests;

/// <summary>
/// A database of its own for one test class (use it as a class fixture): created on the PostgreSQL
/// server of stubs/Host/appsettings.json with the store's and the plug-in's tables, and dropped afterwards.
/// </summary>
public class TestDatabase : IDisposable
{
    public TestDatabase()
    {
        var configuration = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
        ConnectionString = new NpgsqlConnectionStringBuilder(configuration.GetConnectionString("Nop"))
        {
            Database = "test_" + Guid.NewGuid().ToString("N")[..12],
            Pooling = false
        }.ConnectionString;
        configuration["ConnectionStrings:Nop"] = ConnectionString;
        Configuration = configuration;

        MigrationManager.CreateDatabase(ConnectionString);
        MigrationManager.ApplyUpMigrations(ConnectionString, typeof(HostSchemaMigration).Assembly, MigrationProcessType.Installation);
        MigrationManager.ApplyUpMigrations(ConnectionString, typeof(SchemaMigration).Assembly, MigrationProcessType.Installation);
        Services.AddStore(configuration, AppContext.BaseDirectory);
    }

    public string ConnectionString { get; }

    /// <summary>The host's configuration, pointing at this database.</summary>
    public IConfiguration Configuration { get; }

    /// <summary>The host's services over this database; add to them, then build.</summary>
    public ServiceCollection Services { get; } = new();

    public void Dispose()
    {
        var builder = new NpgsqlConnectionStringBuilder(ConnectionString);
        var database = builder.Database;
        builder.Database = "postgres";
        using var connection = new NpgsqlConnection(builder.ConnectionString);
        connection.Open();
        new NpgsqlCommand($"drop database if exists \"{database}\" with (force)", connection).ExecuteNonQuery();
    }
}
