/*
 * Checks the key-value state store and the doc-state guard against a shared database. Setting a
 * key twice updates its single row; dates come back as UTC with their ticks kept; a stored value
 * that is not a date reads as null.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Tests;

public class StateStoreTests : IClassFixture<SyncDatabase>
{
    private readonly SyncDatabase _db;

    public StateStoreTests(SyncDatabase db)
    {
        _db = db;
    }

    [Fact]
    public async Task StateStoreRoundTripsValuesAndDates()
    {
        var store = _db.Get<IElasticStateStore>();

        await store.SetAsync("probe", "one");
        await store.SetAsync("probe", "two");
        Assert.Equal("two", await _db.Get<IElasticStateStore>().GetAsync("probe"));
        Assert.Single(await _db.Get<IRepository<ElasticState>>().Table.Where(s => s.Key == "probe").ToListAsync());

        // The added 1234 ticks check that sub-second precision survives the round trip.
        var local = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Local).AddTicks(1234);
        await store.SetDateAsync("probe.date", local);
        var read = await store.GetDateAsync("probe.date");
        Assert.Equal(DateTimeKind.Utc, read!.Value.Kind);
        Assert.Equal(local.ToUniversalTime(), read.Value);

        await store.SetAsync("probe.date", "not a date");
        Assert.Null(await store.GetDateAsync("probe.date"));

        await store.RemoveAsync("probe");
        Assert.Null(await store.GetAsync("probe"));
    }

    [Fact]
    public async Task DocStateIsClearedWhenTheServingIndexChanges()
    {
        var docState = _db.Get<IRepository<ElasticDocState>>();
        // Inserted without publishing an insert event, so only the guard changes the table.
        async Task AddDocStateAsync() => await docState.InsertAsync(new ElasticDocState { ProductId = 7, DocHash = "h", IndexedOnUtc = DateTime.UtcNow }, false);
        var guard = _db.Get<IDocStateGuard>();

        await AddDocStateAsync();
        // The first index seen clears existing doc-state rows and is recorded.
        await guard.EnsureAsync("nop-products-1");
        Assert.Empty(await docState.Table.ToListAsync());
        Assert.Equal("nop-products-1", await guard.GetIndexAsync());

        await AddDocStateAsync();
        // The same index again leaves the rows alone.
        await guard.EnsureAsync("nop-products-1");
        Assert.Single(await docState.Table.ToListAsync());

        // A different index clears them again and is stored under StateDocStateIndex.
        await guard.EnsureAsync("nop-products-2");
        Assert.Empty(await docState.Table.ToListAsync());
        Assert.Equal("nop-products-2", await _db.Get<IElasticStateStore>().GetAsync(ElasticDefaults.StateDocStateIndex));
    }
}
