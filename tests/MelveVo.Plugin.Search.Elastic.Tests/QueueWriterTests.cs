/*
 * Checks the queue writer through repository events on a shared SyncDatabase. Product inserts and
 * updates and category updates become one ElasticQueueItem per kind and entity id, and a later
 * change resets a failed row to Pending. The writer's counts, oldest age and retry are checked on
 * rows written straight to the table. RowsAsync filters by kind and entity id, so each test reads
 * only its own rows.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Core.Domain.Catalog;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Events;

namespace MelveVo.Plugin.Search.Elastic.Tests;

public class QueueWriterTests : IClassFixture<SyncDatabase>
{
    private readonly SyncDatabase _db;

    public QueueWriterTests(SyncDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// Rows for one kind and entity id, read straight from the table.
    /// </summary>
    private Task<List<ElasticQueueItem>> RowsAsync(QueueItemKind kind, int entityId) =>
        _db.Get<IRepository<ElasticQueueItem>>().Table.Where(r => r.Kind == (int)kind && r.EntityId == entityId).ToListAsync();

    [Fact]
    public async Task ProductChangedThroughTheRepositoryIsQueuedOnceAndRequeuedAsPending()
    {
        var products = _db.Get<IRepository<Product>>();
        var product = new Product { Name = "Kettle", Published = true, VisibleIndividually = true };
        await products.InsertAsync(product);
        product.Name = "Steel kettle";
        // The insert and the update queue the same product, which must still leave one row.
        await products.UpdateAsync(product);

        var row = Assert.Single(await RowsAsync(QueueItemKind.Product, product.Id));
        Assert.Equal((int)QueueItemStatus.Pending, row.Status);

        var queue = _db.Get<IRepository<ElasticQueueItem>>();
        row.Status = (int)QueueItemStatus.Failed;
        row.Attempts = 5;
        row.LastError = "refused";
        // The false argument skips the update event, so the row is marked Failed without the
        // writer reacting.
        await queue.UpdateAsync(row, false);

        product.Name = "Copper kettle";
        // The next change must reuse the failed row, setting it to Pending with zero attempts and
        // no error.
        await products.UpdateAsync(product);

        row = Assert.Single(await RowsAsync(QueueItemKind.Product, product.Id));
        Assert.Equal((int)QueueItemStatus.Pending, row.Status);
        Assert.Equal(0, row.Attempts);
        Assert.Null(row.LastError);

        // A variant with a grouped parent gets a row of its own, and the parent still has exactly
        // one.
        var variant = new Product { Name = "Kettle lid", ParentGroupedProductId = product.Id };
        await products.InsertAsync(variant);
        Assert.Single(await RowsAsync(QueueItemKind.Product, variant.Id));
        Assert.Single(await RowsAsync(QueueItemKind.Product, product.Id));
    }

    [Fact]
    public async Task CategoryChangeQueuesTheCategoryAndNonPositiveIdsAreIgnored()
    {
        var category = new Category { Name = "Kitchen", Published = true };
        await _db.Get<IRepository<Category>>().InsertAsync(category);
        // Inserting a category queues nothing. Only the update below queues it.
        Assert.Empty(await RowsAsync(QueueItemKind.Category, category.Id));

        category.Name = "Kitchen and dining";
        await _db.Get<IRepository<Category>>().UpdateAsync(category);
        Assert.Single(await RowsAsync(QueueItemKind.Category, category.Id));

        // An entity id of 0 through an event and -4 through the writer are both dropped.
        await _db.Get<IEventPublisher>().PublishAsync(new EntityUpdatedEvent<Category>(new Category { Id = 0 }));
        await _db.Get<IQueueWriter>().EnqueueAsync(QueueItemKind.Manufacturer, -4);
        Assert.Empty(await RowsAsync(QueueItemKind.Category, 0));
        Assert.Empty(await RowsAsync(QueueItemKind.Manufacturer, -4));
    }

    [Fact]
    public async Task RetryFailedPutsFailedRowsBackToPendingAndTheCountsFollow()
    {
        var queue = _db.Get<IRepository<ElasticQueueItem>>();
        // Empties the table so the counts below cover only these three rows.
        await queue.DeleteAsync(r => r.Id > 0);
        var now = DateTime.UtcNow;
        await queue.InsertAsync(new List<ElasticQueueItem>
        {
            new() { Kind = (int)QueueItemKind.Product, EntityId = 901, EnqueuedOnUtc = now.AddMinutes(-10), NotBeforeUtc = now, Status = (int)QueueItemStatus.Pending },
            new() { Kind = (int)QueueItemKind.Product, EntityId = 902, EnqueuedOnUtc = now.AddMinutes(-1), NotBeforeUtc = now, Status = (int)QueueItemStatus.Pending },
            new() { Kind = (int)QueueItemKind.Product, EntityId = 903, EnqueuedOnUtc = now.AddMinutes(-30), NotBeforeUtc = now, Status = (int)QueueItemStatus.Failed, Attempts = 5, ClaimToken = "t" }
        }, false);
        var writer = _db.Get<IQueueWriter>();

        Assert.Equal(2, await writer.CountPendingAsync());
        Assert.Equal(1, await writer.CountFailedAsync());
        var age = await writer.GetOldestPendingAgeAsync();
        // The oldest pending row is the 10-minute one, so its age lies between 9.5 and 11 minutes,
        // allowing for run time.
        Assert.InRange(age!.Value.TotalMinutes, 9.5, 11);
        Assert.Equal(903, Assert.Single(await writer.GetFailedAsync(10)).EntityId);

        await writer.RetryFailedAsync();

        Assert.Equal(3, await writer.CountPendingAsync());
        Assert.Equal(0, await writer.CountFailedAsync());
        // Retry must clear the attempts and the claim token as well as the status.
        var retried = Assert.Single(await RowsAsync(QueueItemKind.Product, 903));
        Assert.Equal(0, retried.Attempts);
        Assert.Null(retried.ClaimToken);
        // The retried row, enqueued 30 minutes ago, is now the oldest pending one, so the age lies
        // between 29.5 and 31 minutes.
        Assert.InRange((await writer.GetOldestPendingAgeAsync())!.Value.TotalMinutes, 29.5, 31);
    }
}
