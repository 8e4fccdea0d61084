/*
 * Integration tests over SyncTestHost for the sync path. Product changes made through the
 * repository land in the ElasticQueueItem table, and ProcessQueueAsync drains them into the index.
 * RebuildService builds and serves a new index generation, ReconcileService finds changes no event
 * queued, and ProcessIndexQueueTask runs the drain as a schedule task. Each class gets one
 * SyncTestHost shared by its tests, so the mass-change test puts its settings back in a finally
 * block. Tests that process the queue call ServeEmptyIndexAsync first.
 */
using LinqToDB;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using MelveVo.Plugin.Search.Elastic.Services.ScheduleTasks;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Tests;

public class QueueProcessorTests : IClassFixture<SyncTestHost>
{
    private readonly SyncTestHost _host;

    public QueueProcessorTests(SyncTestHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task ProductChangesReachTheIndexThroughTheQueue()
    {
        await _host.ServeEmptyIndexAsync();
        var products = _host.Get<IRepository<Product>>();

        // Without publishEvent: false the insert is reported, so the product is already queued
        // when the queue is processed.
        var product = await _host.InsertProductAsync("Red kettle");
        await _host.ProcessQueueAsync();
        Assert.Contains("Red kettle", await _host.GetDocumentAsync(product.Id));

        product.Name = "Blue kettle";
        await products.UpdateAsync(product);
        // The update requeues the product, and the pass reports one indexed document.
        var result = await _host.ProcessQueueAsync();
        Assert.Equal(1, result.Indexed);
        Assert.Contains("Blue kettle", await _host.GetDocumentAsync(product.Id));

        await products.DeleteAsync(product);
        result = await _host.ProcessQueueAsync();
        Assert.Equal(1, result.Deleted);
        Assert.Null(await _host.GetDocumentAsync(product.Id));
        // A processed delete leaves no queue row for the product's id.
        Assert.Equal(0, await _host.Get<IRepository<ElasticQueueItem>>().Table.CountAsync(item => item.EntityId == product.Id));
    }

    [Fact]
    public async Task AMassChangeStartsARebuildThatTakesOverTheQueuedRows()
    {
        await _host.ServeEmptyIndexAsync();
        // A threshold of 1 with two queued products sets off a rebuild instead of indexing row by
        // row. The rebuild takes over the queued rows, so both documents exist afterwards and
        // neither row is left.
        _host.Settings.MassChangeRebuildThreshold = 1;
        _host.Settings.AutoRebuild = true;
        try
        {
            var first = await _host.InsertProductAsync("Mass chair");
            var second = await _host.InsertProductAsync("Mass table");

            Assert.True((await _host.ProcessQueueAsync()).RebuildStarted);
            Assert.Equal(RebuildStatus.Succeeded, (await _host.WaitForRebuildAsync()).Status);
            Assert.NotNull(await _host.GetDocumentAsync(first.Id));
            Assert.NotNull(await _host.GetDocumentAsync(second.Id));
            Assert.Equal(0, await _host.Get<IRepository<ElasticQueueItem>>().Table.CountAsync(item => item.EntityId == first.Id || item.EntityId == second.Id));
        }
        finally
        {
            // Restored because later tests in this class share the host's settings.
            _host.Settings.MassChangeRebuildThreshold = 0;
            _host.Settings.AutoRebuild = false;
        }
    }

    [Fact]
    public async Task ARowWhoseProductCannotBeBuiltIsBackedOffThenFailed()
    {
        await _host.ServeEmptyIndexAsync();
        var good = await _host.InsertProductAsync("Good lamp");
        var broken = await _host.InsertProductAsync("Broken lamp");
        // The host's build fails only for this id, so the good lamp still indexes in the same
        // pass.
        _host.FailingProductIds.Add(broken.Id);
        var queue = _host.Get<IRepository<ElasticQueueItem>>();

        await _host.ProcessQueueAsync();
        Assert.NotNull(await _host.GetDocumentAsync(good.Id));
        Assert.Equal(0, await queue.Table.CountAsync(item => item.EntityId == good.Id));
        var row = await queue.Table.FirstOrDefaultAsync(item => item.EntityId == broken.Id);
        // After one failure the row is back to Pending with one attempt and no claim token, so a
        // later pass can claim it again.
        Assert.Equal((int)QueueItemStatus.Pending, row.Status);
        Assert.Equal(1, row.Attempts);
        Assert.Null(row.ClaimToken);

        // Each further pass adds an attempt. After QueueMaxAttempts attempts the row is Failed and
        // keeps the build error as LastError.
        for (var attempt = 2; attempt <= ElasticDefaults.QueueMaxAttempts; attempt++)
            await _host.ProcessQueueAsync();
        row = await queue.Table.FirstOrDefaultAsync(item => item.EntityId == broken.Id);
        Assert.Equal((int)QueueItemStatus.Failed, row.Status);
        Assert.Contains("cannot be built", row.LastError);
    }
}

public class RebuildServiceTests : IClassFixture<SyncTestHost>
{
    private readonly SyncTestHost _host;

    public RebuildServiceTests(SyncTestHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task StartBuildsAndServesAGenerationOfEveryEligibleProduct()
    {
        var shown = await _host.InsertProductAsync("Shown chair");
        // An unpublished product is not eligible, so it must be missing from the index and from
        // the processed count.
        var hidden = await _host.InsertProductAsync("Hidden chair", published: false);

        Assert.True(await _host.Get<IRebuildService>().StartAsync("test"));
        var state = await _host.WaitForRebuildAsync();

        Assert.Equal(RebuildStatus.Succeeded, state.Status);
        Assert.True(await _host.Get<IIndexManager>().IsServingAsync());
        Assert.Equal(state.IndexName, await _host.Get<IIndexManager>().GetServingIndexNameAsync());
        Assert.NotNull(await _host.GetDocumentAsync(shown.Id));
        Assert.Null(await _host.GetDocumentAsync(hidden.Id));
        // Processed must equal the eligible count, so the unpublished product is not counted.
        Assert.Equal(await _host.Get<IProductDocumentBuilder>().CountEligibleProductsAsync(), state.Processed);
    }

    [Fact]
    public async Task ASecondStartWhileRunningIsRefusedAndCancelStopsTheRebuild()
    {
        await _host.InsertProductAsync("Slow table");
        // The test relies on the host's Gate holding the first rebuild open, so it is still
        // running when the second start is tried.
        _host.Gate = new TaskCompletionSource();
        var rebuild = _host.Get<IRebuildService>();

        Assert.True(await rebuild.StartAsync("first"));
        Assert.True(await rebuild.IsRunningAsync());
        Assert.False(await rebuild.StartAsync("second"));

        await rebuild.CancelAsync();
        var state = await _host.WaitForRebuildAsync();
        // Cleared only after the rebuild has ended, so other tests on this host are not held.
        _host.Gate = null;
        Assert.Equal(RebuildStatus.Cancelled, state.Status);
        Assert.Equal("first", state.Reason);
        // cancelled before or after its generation was created: no cancelled generation serves
        var serving = await _host.Get<IIndexManager>().GetServingIndexNameAsync();
        Assert.True(state.IndexName == null || state.IndexName != serving);
    }
}

public class ReconcileServiceTests : IClassFixture<SyncTestHost>
{
    private readonly SyncTestHost _host;

    public ReconcileServiceTests(SyncTestHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task NightlyQueuesAMissingProductAndTheDocumentOfADeletedOne()
    {
        var removed = await _host.InsertProductAsync("Removed sofa");
        // A completed rebuild indexes the product that is deleted below.
        Assert.True(await _host.Get<IRebuildService>().StartAsync("test"));
        Assert.Equal(RebuildStatus.Succeeded, (await _host.WaitForRebuildAsync()).Status);

        // changes that no catalogue event reports
        var missing = await _host.InsertProductAsync("Missing sofa", publishEvent: false);
        // The false argument skips the delete event, so the index keeps a document whose product
        // is gone.
        await _host.Get<IRepository<Product>>().DeleteAsync(removed, false);

        // The nightly run must find both differences and queue each id. Processing then adds the
        // missing document and removes the stale one.
        await _host.Get<IReconcileService>().RunNightlyAsync();

        var queued = await _host.Get<IRepository<ElasticQueueItem>>().Table.Select(item => item.EntityId).ToListAsync();
        Assert.Contains(removed.Id, queued);
        Assert.Contains(missing.Id, queued);

        await _host.ProcessQueueAsync();
        Assert.NotNull(await _host.GetDocumentAsync(missing.Id));
        Assert.Null(await _host.GetDocumentAsync(removed.Id));
    }

    [Fact]
    public async Task WatermarkQueuesAProductChangedSinceTheLastRunThatNoEventQueued()
    {
        var reconcile = _host.Get<IReconcileService>();
        var queue = _host.Get<IRepository<ElasticQueueItem>>();
        // The first run sets the watermark, so the next run only sees the product inserted after
        // it.
        await reconcile.RunWatermarkAsync();

        var changed = await _host.InsertProductAsync("Changed stool", publishEvent: false);
        await reconcile.RunWatermarkAsync();

        Assert.Equal(1, await queue.Table.CountAsync(item => item.EntityId == changed.Id));
        // Removes the row so later tests on the shared host do not see it.
        await queue.DeleteAsync(item => item.EntityId == changed.Id);
    }

    [Fact]
    public async Task FullPassRecordsWhenTheNextOneIsDue()
    {
        await _host.Get<IReconcileService>().RunFullPassAsync(CancellationToken.None);

        // The stored state records the interval and the time of the last pass. The interval must
        // come out as six hours and the time within the last minute.
        var (interval, lastRunUtc) = FullReconcileState.Parse(await _host.Get<IElasticStateStore>().GetAsync(ReconcileService.FullPassStateKey));
        Assert.Equal(TimeSpan.FromHours(6), FullReconcileState.ToInterval(interval));
        Assert.InRange(lastRunUtc.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        // The reconcile lock must be released once the pass returns.
        Assert.False(await _host.Get<Nop.Core.Caching.ILocker>().IsTaskRunningAsync(ElasticDefaults.ReconcileLockKey));
    }
}

public class ProcessIndexQueueTaskTests : IClassFixture<SyncTestHost>
{
    private readonly SyncTestHost _host;

    public ProcessIndexQueueTaskTests(SyncTestHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task ProcessesTheQueueWhenEnabledAndNothingWhenDisabled()
    {
        await _host.ServeEmptyIndexAsync();
        var product = await _host.InsertProductAsync("Queued mug");
        var queue = _host.Get<IRepository<ElasticQueueItem>>();
        // Moves every row's NotBeforeUtc one second into the past so the product's row is due when
        // the task runs.
        await queue.Table.Set(item => item.NotBeforeUtc, DateTime.UtcNow.AddSeconds(-1)).UpdateAsync();
        var task = ActivatorUtilities.CreateInstance<ProcessIndexQueueTask>(_host.Get<IServiceProvider>());

        _host.Settings.Enabled = false;
        // While disabled the task leaves the queue untouched, so the single row is still there.
        await task.ExecuteAsync();
        Assert.Equal(1, await queue.Table.CountAsync());

        _host.Settings.Enabled = true;
        await task.ExecuteAsync();
        Assert.Equal(0, await queue.Table.CountAsync());
        Assert.Contains("Queued mug", await _host.GetDocumentAsync(product.Id));
    }
}
