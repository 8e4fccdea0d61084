/*
 * Exercises the bulk helpers against the engine from ElasticStandInFixture: SendBulkAsync with
 * versioned index, delete and update entries, and IEngineClient.BulkAsync in enrichment-only mode.
 * The test creates index bulk-test-1 behind the alias bulk-test and loads two documents at version
 * 5. It then sends stale writes and writes to missing documents, and checks how each outcome is
 * sorted into the Indexed, Ignored and Failed lists.
 */
using MelveVo.Plugin.Search.Elastic.Indexing;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using Microsoft.Extensions.DependencyInjection;
using static MelveVo.Plugin.Search.Elastic.Indexing.BatchOperation;

namespace MelveVo.Plugin.Search.Elastic.Tests;

public class BatchOperationTests : IClassFixture<ElasticStandInFixture>, IClassFixture<TestDatabase>
{
    private readonly IEngineClient _client;

    public BatchOperationTests(ElasticStandInFixture engine, TestDatabase db)
    {
        // The engine client services are added to the TestDatabase's shared collection, and one
        // scoped client is resolved for every test in the class.
        db.Services.AddSingleton(new ElasticSearchSettings { ServerUrls = engine.BaseUrl });
        db.Services.AddSingleton<EngineConnectionPool>();
        db.Services.AddSingleton<CircuitBreaker>();
        db.Services.AddScoped<IEngineClient, EngineClient>();
        db.Services.AddScoped(_ => new ZENDATRALogger());
        _client = db.Services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IEngineClient>();
    }

    /// <summary>
    /// Runs a _count query against the alias and reads the integer count property from the response
    /// body.
    /// </summary>
    private async Task<int> CountAsync(string query) =>
        System.Text.Json.JsonDocument.Parse((await _client.SendAsync(EngineRequest.Post("bulk-test/_count", query))).Body).RootElement.GetProperty("count").GetInt32();

    [Fact]
    public async Task VersionConflictsAreIgnoredAndUpdatesOfMissingDocumentsAreReported()
    {
        Assert.True((await _client.SendAsync(EngineRequest.Put("bulk-test-1", "{}"))).IsSuccess);
        Assert.True((await _client.SendAsync(EngineRequest.Post("_aliases", """{"actions":[{"add":{"index":"bulk-test-1","alias":"bulk-test"}}]}""", EngineRequestKind.Admin))).IsSuccess);

        var loaded = await SendBulkAsync(_client, "bulk-test", true,
            [BatchEntry.CreateIndex(1, """{"name":"kettle"}""", 5), BatchEntry.CreateIndex(2, """{"name":"toaster"}""", 5)], default);
        Assert.Equal([1, 2], loaded.Indexed);

        // Document 1 is written at version 3, below its stored 5, so the conflict is ignored. The
        // delete of 2 at version 6 is newer and is listed under Indexed. The update of 3 targets a
        // document that was never loaded.
        var stale = await SendBulkAsync(_client, "bulk-test", true,
            [BatchEntry.CreateIndex(1, """{"name":"old kettle"}""", 3), BatchEntry.CreateDelete(2, 6), BatchEntry.CreateUpdate(3, """{"doc":{"name":"mixer"}}""")], default);
        Assert.Equal([1], stale.Ignored);
        Assert.Equal([2], stale.Indexed);
        var missing = Assert.Single(stale.Failed);
        // The update of a missing document is reported, not ignored: id 3, HTTP 404 and the
        // document-missing type.
        Assert.Equal((3, 404, DocumentMissingExceptionType), (missing.Identifier, missing.Status, missing.Type));
        Assert.False(stale.UnsupportedOperation);

        // Partial rank updates go to document 1, which exists, and to 9, which does not. Only 1 is
        // listed as updated, and 9 fails as document missing.
        var pushed = await _client.BulkAsync("bulk-test", enrichmentOnly: true, [BulkItem.Create(1, """{"rank":2}"""), BulkItem.Create(9, """{"rank":1}""")]);
        Assert.Equal([1], pushed.Updated);
        Assert.Equal(DocumentMissingExceptionType, Assert.Single(pushed.Failed, f => f.Id == 9).Reason);
        // Document 1 still has the name kettle from the first load and now also has rank 2. So the
        // stale version-3 write left the name alone, and the enrichment was merged into the
        // document.
        Assert.Equal(1, await CountAsync("""{"query":{"bool":{"filter":[{"term":{"name":"kettle"}},{"term":{"rank":2}}]}}}"""));
    }
}
