/*
 * Tests that zero-result searches are buffered by Record and written by FlushAsync as one row per
 * query and language. Each row's count grows across flushes.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Query;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Tests;

public class ZeroResultLogTests : IClassFixture<TestDatabase>
{
    private readonly ServiceProvider _provider;

    public ZeroResultLogTests(TestDatabase database)
    {
        // The settings must be registered before the provider is built, so the log sees logging
        // switched on.
        database.Services.AddSingleton(new ElasticSearchSettings { LogZeroResults = true });
        _provider = database.Services.BuildServiceProvider();
    }

    [Fact]
    public async Task RecordedSearchesAreFlushedOnceCountingRepeats()
    {
        var log = _provider.GetRequiredService<IZeroResultLog>();
        var rows = _provider.GetRequiredService<IRepository<ElasticZeroResult>>();
        // An early flush leaves nothing pending from before the test.
        await log.FlushAsync();

        log.Record("red shoes", 1, 1);
        // Surrounding spaces are trimmed, so this call counts with the first one; the third
        // argument becomes LanguageId.
        log.Record("  red shoes ", 1, 1);
        log.Record("red shoes", 1, 2);
        await log.FlushAsync();
        // An empty flush adds nothing, and the later flush adds to the existing row, so language 1
        // ends at 1+1+1 = 3.
        await log.FlushAsync();
        log.Record("red shoes", 1, 1);
        await log.FlushAsync();

        var saved = (await rows.Table.ToListAsync()).OrderBy(row => row.LanguageId).ToList();
        Assert.Equal(new[] { (1, 3), (2, 1) }, saved.Select(row => (row.LanguageId, row.Count)));
        Assert.All(saved, row => Assert.Equal("red shoes", row.Query));
    }
}
