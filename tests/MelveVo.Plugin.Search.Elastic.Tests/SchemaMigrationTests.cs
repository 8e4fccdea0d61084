/*
 * Checks the plug-in's migration against the PostgreSQL database from TestDatabase. The seven
 * listed Elastic tables must exist, and each unique key must refuse a second row with the same key
 * values. Queue rows are unique on kind and entity id, stats on product and store, zero results on
 * query, store and language, doc state on product, and state on key.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;
using Npgsql;

namespace MelveVo.Plugin.Search.Elastic.Tests;

public class SchemaMigrationTests : IClassFixture<TestDatabase>
{
    private readonly TestDatabase _database;

    public SchemaMigrationTests(TestDatabase database)
    {
        _database = database;
    }

    [Fact]
    public async Task CreatesTheTablesAndRefusesASecondRowWithTheSameUniqueKey()
    {
        await using (var connection = new NpgsqlConnection(_database.ConnectionString))
        {
            await connection.OpenAsync();
            var tables = new List<string>();
            // PostgreSQL compares LIKE with case, so this pattern matches only names starting with
            // a capital "Elastic".
            await using var reader = await new NpgsqlCommand("select table_name from information_schema.tables where table_schema = 'public' and table_name like 'Elastic%'", connection).ExecuteReaderAsync();
            while (await reader.ReadAsync())
                tables.Add(reader.GetString(0));
            // The expected names must be a subset of the found tables, so other tables with the
            // prefix are allowed.
            Assert.Subset(tables.ToHashSet(),
                new HashSet<string> { "ElasticDocState", "ElasticGoldenQuery", "ElasticProductStats", "ElasticQueueItem", "ElasticState", "ElasticSynonym", "ElasticZeroResult" });
        }

        using var provider = _database.Services.BuildServiceProvider();
        var queue = provider.GetRequiredService<IRepository<ElasticQueueItem>>();
        await queue.InsertAsync(new ElasticQueueItem { Kind = 1, EntityId = 7, EnqueuedOnUtc = DateTime.UtcNow });
        // Same entity id with another kind is accepted, so the key covers both columns.
        await queue.InsertAsync(new ElasticQueueItem { Kind = 2, EntityId = 7, EnqueuedOnUtc = DateTime.UtcNow });
        // The database's unique violation comes back as a PostgresException.
        await Assert.ThrowsAsync<PostgresException>(() => queue.InsertAsync(new ElasticQueueItem { Kind = 1, EntityId = 7, EnqueuedOnUtc = DateTime.UtcNow }));

        var stats = provider.GetRequiredService<IRepository<ElasticProductStats>>();
        await stats.InsertAsync(new ElasticProductStats { ProductId = 3, StoreId = 1 });
        await Assert.ThrowsAsync<PostgresException>(() => stats.InsertAsync(new ElasticProductStats { ProductId = 3, StoreId = 1 }));

        var zeroResults = provider.GetRequiredService<IRepository<ElasticZeroResult>>();
        await zeroResults.InsertAsync(new ElasticZeroResult { Query = "red shoes", StoreId = 1, LanguageId = 1 });
        await Assert.ThrowsAsync<PostgresException>(() => zeroResults.InsertAsync(new ElasticZeroResult { Query = "red shoes", StoreId = 1, LanguageId = 1 }));

        var docStates = provider.GetRequiredService<IRepository<ElasticDocState>>();
        await docStates.InsertAsync(new ElasticDocState { ProductId = 3, DocHash = "a" });
        // A different hash is still refused, so the key is the product id alone.
        await Assert.ThrowsAsync<PostgresException>(() => docStates.InsertAsync(new ElasticDocState { ProductId = 3, DocHash = "b" }));

        var states = provider.GetRequiredService<IRepository<ElasticState>>();
        await states.InsertAsync(new ElasticState { Key = "k", Value = "1" });
        await Assert.ThrowsAsync<PostgresException>(() => states.InsertAsync(new ElasticState { Key = "k", Value = "2" }));
        // The refused third insert left the first queue row unchanged. Id 1 names that row only if
        // the table started empty.
        Assert.Equal(1, (await queue.GetByIdsAsync([1])).Single().Kind);
    }
}
