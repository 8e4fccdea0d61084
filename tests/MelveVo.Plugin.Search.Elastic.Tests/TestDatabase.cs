using System.Text.Json;
using MelveVo.Plugin.Search.Elastic.Data;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Events;
using Npgsql;

namespace MelveVo.Plugin.Search.Elastic.Tests;

/// <summary>
/// A database of its own for one test class (use it as a class fixture): created on the host's
/// PostgreSQL server from stubs/Host/appsettings.json, with the plug-in's tables, and dropped afterwards.
/// </summary>
public class TestDatabase : IDisposable
{
    public TestDatabase()
    {
        using var file = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        var builder = new NpgsqlConnectionStringBuilder(file.RootElement.GetProperty("ConnectionStrings").GetProperty("Nop").GetString())
        {
            Database = "test_" + Guid.NewGuid().ToString("N")[..12],
            Pooling = false
        };
        ConnectionString = builder.ConnectionString;
        MigrationManager.CreateDatabase(ConnectionString);
        MigrationManager.ApplyUpMigrations(ConnectionString, typeof(SchemaMigration).Assembly, MigrationProcessType.Installation);

        var services = new ServiceCollection();
        services.AddSingleton(new DataSettings { ConnectionString = ConnectionString });
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
        Services = services;
    }

    public string ConnectionString { get; }

    /// <summary>The services a test needs; add to them, then build.</summary>
    public ServiceCollection Services { get; }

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
