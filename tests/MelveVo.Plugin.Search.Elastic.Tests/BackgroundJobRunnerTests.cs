/*
 * Checks that a statistics refresh is refused and changes nothing while another caller holds the
 * stats lock, and that it runs and records sales once that lock is released. The test seeds one
 * published product with a completed, paid order of two units. It then holds
 * ElasticDefaults.StatsLockKey through ILocker until a TaskCompletionSource is completed, and
 * tries the background runner both before and after the release.
 */
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Tests;

public class BackgroundJobRunnerTests : IClassFixture<SyncDatabase>
{
    private readonly SyncDatabase _db;

    public BackgroundJobRunnerTests(SyncDatabase db)
    {
        _db = db;
    }

    [Fact]
    public async Task RefreshJobIsNotStartedNorRunWhileAnotherHoldsTheStatsLock()
    {
        var kettle = new Product { Name = "Kettle", Published = true, VisibleIndividually = true };
        await _db.Get<IRepository<Product>>().InsertAsync(kettle);
        var order = new Order { StoreId = 1, OrderStatusId = (int)OrderStatus.Complete, PaymentStatusId = (int)PaymentStatus.Paid, CreatedOnUtc = DateTime.UtcNow };
        await _db.Get<IRepository<Order>>().InsertAsync(order);
        await _db.Get<IRepository<OrderItem>>().InsertAsync(new OrderItem { OrderId = order.Id, ProductId = kettle.Id, Quantity = 2 });
        var runner = _db.Get<IBackgroundJobRunner>();
        // The same delegate serves both attempts, and it resolves IStatsService from the provider
        // the runner passes in rather than from the fixture.
        Func<IServiceProvider, CancellationToken, Task> job = (provider, token) => provider.GetRequiredService<IStatsService>().RefreshAsync(token);
        var release = new TaskCompletionSource();
        // The lock stays taken until release.Task completes. held is deliberately not awaited
        // here, so the attempts below run while the lock is taken.
        var held = _db.Get<ILocker>().PerformActionWithLockAsync(ElasticDefaults.StatsLockKey, TimeSpan.FromMinutes(1), () => release.Task);

        Assert.False(await runner.TryStartAsync(ElasticDefaults.StatsLockKey, "stats", job));
        // A direct RefreshAsync call while the lock is held leaves no stats row for the product,
        // so the held lock blocks this path as well as the runner.
        await _db.Get<IStatsService>().RefreshAsync();
        Assert.Empty(await _db.Get<IStatsService>().GetStatsAsync([kettle.Id]));

        release.SetResult();
        await held;
        var done = new TaskCompletionSource();
        // The wrapper completes done after the job has run, and the test waits on that, with a
        // 30-second limit, before it reads the stats.
        Assert.True(await runner.TryStartAsync(ElasticDefaults.StatsLockKey, "stats", async (provider, token) => { await job(provider, token); done.SetResult(); }));
        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // The single order item of quantity 2 yields exactly one stats row, with UnitsSold of 2.
        Assert.Equal(2, Assert.Single(await _db.Get<IStatsService>().GetStatsAsync([kettle.Id])).UnitsSold);
    }
}
