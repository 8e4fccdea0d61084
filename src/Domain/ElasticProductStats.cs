/*
 * Entity for each product and store, holding a best-seller score, units sold, rating count and
 * sum, two rating values and an update timestamp.
 */
using Nop.Core;

namespace MelveVo.Plugin.Search.Elastic.Domain;

public class ElasticProductStats : BaseEntity
{
    public int ProductId
    {
        get; set;
    }

    public int StoreId
    {
        get; set;
    }

    public decimal BestSellerScore
    {
        get; set;
    }

    public int UnitsSold
    {
        get; set;
    }

    public int RatingCount
    {
        get; set;
    }

    public int RatingSum
    {
        get; set;
    }

    public decimal RatingAvg
    {
        get; set;
    }

    /// <summary>
    /// Nullable, unlike RatingAvg, and mapped to a nullable column.
    /// </summary>
    public decimal? RatingBayes
    {
        get; set;
    }

    public DateTime UpdatedOnUtc
    {
        get; set;
    }
}
