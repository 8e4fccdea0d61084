/*
 * Checks that a stats refresh writes changed figures into documents already in the served index
 * and queues products the index lacks. Kettle and Toaster each get one paid, complete order, but
 * only Kettle's document is bulk-loaded before the alias is swapped. Queue rows left by the insert
 * events are then deleted, so any row afterwards comes from the refresh. The refresh must store
 * Kettle's pop of 3, clear the "stats.push.pending" state and queue exactly one Product item,
 * Toaster's.
 */
using System.Text.Json.Nodes;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Indexing;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Tests;

public class StatsPushTests : IClassFixture<SyncDatabase>, IClassFixture<ElasticStandInFixture>
{
    private readonly SyncDatabase _db;

    public StatsPushTests(SyncDatabase db, ElasticStandInFixture engine)
    {
        _db = db;
        // Points the shared settings at this class's engine and a 30-day best-seller window, so
        // today's orders count.
        db.Settings.ServerUrls = engine.BaseUrl;
        db.Settings.BestSellersWindowDays = 30;
    }

    private async Task<Product> SoldProductAsync(string name, int quantity)
    {
        var product = new Product { Name = name, Published = true, VisibleIndividually = true };
        await _db.Get<IRepository<Product>>().InsertAsync(product);
        var order = new Order { OrderStatusId = (int)OrderStatus.Complete, PaymentStatusId = (int)PaymentStatus.Paid, CreatedOnUtc = DateTime.UtcNow };
        await _db.Get<IRepository<Order>>().InsertAsync(order);
        await _db.Get<IRepository<OrderItem>>().InsertAsync(new OrderItem { OrderId = order.Id, ProductId = product.Id, Quantity = quantity });
        return product;
    }

    [Fact]
    public async Task RefreshPushesChangedStatsIntoTheServedDocumentsAndQueuesProductsMissingThere()
    {
        await _db.Get<IRepository<Language>>().InsertAsync(new Language { Name = "English", UniqueSeoCode = "en", Published = true });
        await _db.Get<IRepository<Store>>().InsertAsync(new Store { Name = "Shop", Url = "http://shop.example/" });
        var kettle = await SoldProductAsync("Kettle", 3);
        var toaster = await SoldProductAsync("Toaster", 2);
        var manager = _db.Get<IIndexManager>();
        var index = await manager.CreateIndexAsync(forRebuild: true);
        Assert.True(index.Success, index.Error);
        var client = _db.Get<IEngineClient>();
        // The document holds only pid, so a later hit on pop can only come from the stats push.
        await BatchOperation.SendBulkAsync(client, index.IndexName, false, [BatchOperation.BatchEntry.CreateIndex(kettle.Id, $$"""{"pid":{{kettle.Id}}}""", 1)], default);
        Assert.True(await manager.FinishBulkLoadAsync(index.IndexName) && await manager.SwapAliasAsync(index.IndexName));
        await _db.Get<IRepository<ElasticQueueItem>>().DeleteAsync(row => row.Id > 0);

        await _db.Get<IStatsService>().RefreshAsync();

        // Searches through the alias, so the hit must come from the index that is served.
        var hits = JsonNode.Parse((await client.SendAsync(EngineRequest.Post(manager.GetAliasName() + "/_search", """{"query":{"term":{"pop":3}}}"""))).Body)!;
        Assert.Equal(1, (int)hits["hits"]!["total"]!["value"]);
        Assert.Null(await _db.Get<IElasticStateStore>().GetAsync("stats.push.pending"));
        var queued = Assert.Single(await _db.Get<IRepository<ElasticQueueItem>>().Table.ToListAsync());
        Assert.Equal((int)QueueItemKind.Product, queued.Kind);
        Assert.Equal(toaster.Id, queued.EntityId);
    }
}
