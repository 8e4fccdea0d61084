/*
 * Checks that one Kick from a SyncKicker built on the host's scope factory soon drains a queued
 * product into the served index. The host's own kicker does nothing, so this kicker's work is the
 * only drain. The loop polls up to 200 times at 100 ms until the document exists and the queue is
 * empty.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Tests;

public class SyncKickerTests : IClassFixture<SyncTestHost>
{
    private readonly SyncTestHost _host;

    public SyncKickerTests(SyncTestHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task AQueuedChangeIsDrainedIntoTheIndexSoonAfterTheWrite()
    {
        await _host.ServeEmptyIndexAsync();

        var product = await _host.InsertProductAsync("Kicked kettle");
        using var kicker = new SyncKicker(_host.Get<IServiceScopeFactory>());
        kicker.Kick();

        var queue = _host.Get<IRepository<ElasticQueueItem>>();
        for (var wait = 0; wait < 200 && (await _host.GetDocumentAsync(product.Id) == null || queue.Table.Any()); wait++)
            await Task.Delay(100);
        Assert.Contains("Kicked kettle", await _host.GetDocumentAsync(product.Id));
        Assert.Empty(await queue.Table.ToListAsync());
    }
}
