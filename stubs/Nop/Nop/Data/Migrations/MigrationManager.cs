// Stand-in for nopCommerce: written from how the plug-in calls it.
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Runner;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Nop.Data.Migrations;

/// <summary>Creates the store's database and runs [NopMigration] migrations on it.</summary>
public static class MigrationManager
{
    /// <summary>Creates the connection string's database when it does not exist.</summary>
    public static void CreateDatabase(string connectionString)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString);
        var database = builder.Database;
        builder.Database = "postgres";
        using var connection = new NpgsqlConnection(builder.ConnectionString);
        connection.Open();
        using var exists = new NpgsqlCommand("select 1 from pg_database where datname = @name", connection);
        exists.Parameters.AddWithValue("name", database);
        if (exists.ExecuteScalar() == null)
            new NpgsqlCommand($"create database \"{database}\"", connection).ExecuteNonQuery();
    }

    /// <summary>Runs the assembly's migrations of the given process type, oldest first.</summary>
    public static void ApplyUpMigrations(string connectionString, Assembly assembly, MigrationProcessType processType) =>
        Run(connectionString, Migrations(assembly).Where(m => m.Attribute.TargetMigrationProcess == processType).OrderBy(m => m.Attribute.Version),
            (runner, migration) => runner.Up(migration));

    /// <summary>Takes the assembly's migrations down, newest first, as a plug-in's uninstall does.</summary>
    public static void ApplyDownMigrations(string connectionString, Assembly assembly) =>
        Run(connectionString, Migrations(assembly).OrderByDescending(m => m.Attribute.Version), (runner, migration) => runner.Down(migration));

    private static IEnumerable<(Type Type, NopMigrationAttribute Attribute)> Migrations(Assembly assembly) => assembly.GetTypes()
        .Select(t => (Type: t, Attribute: t.GetCustomAttribute<NopMigrationAttribute>()))
        .Where(m => m.Attribute != null && typeof(IMigration).IsAssignableFrom(m.Type));

    private static void Run(string connectionString, IEnumerable<(Type Type, NopMigrationAttribute Attribute)> migrations, Action<IMigrationRunner, IMigration> apply)
    {
        using var services = new ServiceCollection()
            .AddFluentMigratorCore()
            .ConfigureRunner(runner => runner.AddPostgres().WithGlobalConnectionString(connectionString))
            .BuildServiceProvider(false);
        using var scope = services.CreateScope();
        var migrationRunner = scope.ServiceProvider.GetRequiredService<IMigrationRunner>();
        foreach (var migration in migrations)
            apply(migrationRunner, (IMigration)Activator.CreateInstance(migration.Type));
    }
}
