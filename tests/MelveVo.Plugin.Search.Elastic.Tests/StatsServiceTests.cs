/*
 * Checks the sales and rating figures StatsService.RefreshAsync computes, and that a second
 * refresh rewrites only rows whose figures changed. Only complete orders paid or authorized within
 * the 30-day window count: Kettle's 3 units today and 4 units 7 days ago give UnitsSold 7, and
 * with a 7-day half-life a score of 3 + 4 × 0.5 = 5. Toaster's 4 reviews with a sum of 18 give
 * 4.5, and its Bayesian rating blends in 2 prior reviews at the mean of 4: (2 × 4 + 18) / (2 + 4)
 * = 26/6. Mixer has 2 reviews, below the minimum of 3, so it has no Bayesian rating.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Tests;

public class StatsServiceTests : IClassFixture<SyncDatabase>
{
    private readonly SyncDatabase _db;

    public StatsServiceTests(SyncDatabase db)
    {
        _db = db;
        db.Settings.BestSellersWindowDays = 30;
        db.Settings.BestSellersHalfLifeDays = 7;
        db.Settings.RatingMinReviews = 3;
        db.Settings.RatingPrior = 2m;
        db.Settings.StatsReadyMinUnits = 5;
        db.Settings.StatsReadyMinProducts = 2;
    }

    private async Task<Product> ProductAsync(string name, int reviews = 0, int ratingSum = 0)
    {
        var product = new Product { Name = name, Published = true, VisibleIndividually = true, ApprovedTotalReviews = reviews, ApprovedRatingSum = ratingSum };
        await _db.Get<IRepository<Product>>().InsertAsync(product);
        return product;
    }

    private async Task OrderAsync(Product product, int quantity, int daysAgo, OrderStatus status = OrderStatus.Complete, PaymentStatus payment = PaymentStatus.Paid)
    {
        var order = new Order { StoreId = 1, OrderStatusId = (int)status, PaymentStatusId = (int)payment, CreatedOnUtc = DateTime.UtcNow.AddDays(-daysAgo) };
        await _db.Get<IRepository<Order>>().InsertAsync(order);
        await _db.Get<IRepository<OrderItem>>().InsertAsync(new OrderItem { OrderId = order.Id, ProductId = product.Id, Quantity = quantity });
    }

    private async Task<ElasticProductStats> StatsAsync(Product product) =>
        Assert.Single(await _db.Get<IStatsService>().GetStatsAsync([product.Id]));

    [Fact]
    public async Task RefreshComputesBestSellersFromCountedOrdersAndRatingsAndWritesOnlyChangedRows()
    {
        var kettle = await ProductAsync("Kettle");
        var toaster = await ProductAsync("Toaster", reviews: 4, ratingSum: 18);
        var mixer = await ProductAsync("Mixer", reviews: 2, ratingSum: 6);
        await OrderAsync(kettle, 3, daysAgo: 0);
        await OrderAsync(kettle, 4, daysAgo: 7, payment: PaymentStatus.Authorized);
        await OrderAsync(kettle, 100, daysAgo: 1, status: OrderStatus.Cancelled);
        await OrderAsync(kettle, 50, daysAgo: 1, payment: PaymentStatus.Pending);
        await OrderAsync(kettle, 80, daysAgo: 40);

        await _db.Get<IStatsService>().RefreshAsync();

        var kettleStats = await StatsAsync(kettle);
        Assert.Equal(5m, kettleStats.BestSellerScore);
        Assert.Equal(7, kettleStats.UnitsSold);
        var toasterStats = await StatsAsync(toaster);
        Assert.Equal((4, 18, 4.5m), (toasterStats.RatingCount, toasterStats.RatingSum, toasterStats.RatingAvg));
        Assert.Equal(Math.Round(26m / 6m, 4), toasterStats.RatingBayes);
        Assert.Null((await StatsAsync(mixer)).RatingBayes);
        // 4 is the review-weighted mean over Toaster and Mixer: (18 + 6) / (4 + 2).
        Assert.Equal(4m, await _db.Get<IStatsService>().GetRatingMeanAsync());
        // Only Kettle has sales so far, fewer products than StatsReadyMinProducts of 2.
        Assert.False(await _db.Get<IStatsService>().IsStatsReadyAsync());

        // The pause lets a rewritten row get a later UpdatedOnUtc than the first refresh gave it.
        await Task.Delay(20);
        await OrderAsync(toaster, 1, daysAgo: 0);
        await _db.Get<IStatsService>().RefreshAsync();

        // Kettle's figures did not change, so its row keeps its first timestamp.
        Assert.Equal(kettleStats.UpdatedOnUtc, (await StatsAsync(kettle)).UpdatedOnUtc);
        var toasterAfter = await StatsAsync(toaster);
        Assert.True(toasterAfter.UpdatedOnUtc > toasterStats.UpdatedOnUtc);
        Assert.Equal(1, toasterAfter.UnitsSold);
        // With Toaster's sale, two products now have sales.
        Assert.True(await _db.Get<IStatsService>().IsStatsReadyAsync());
    }
}
