/*
 * Maps ElasticProductStats columns, setting the integer keys and the decimal precision for the
 * score and rating values.
 */
using FluentMigrator.Builders.Create.Table;

using Nop.Data.Mapping.Builders;

using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Data;

public class ElasticProductStatsBuilder : NopEntityBuilder<ElasticProductStats>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Decimal(18, 4) keeps four places after the point, as in a rating average of 4.3333.
        // RatingBayes alone may be null, which matches its nullable property.
        table
            .WithColumn(nameof(ElasticProductStats.ProductId)).AsInt32().NotNullable()
            .WithColumn(nameof(ElasticProductStats.StoreId)).AsInt32().NotNullable()
            .WithColumn(nameof(ElasticProductStats.BestSellerScore)).AsDecimal(18, 4).NotNullable()
            .WithColumn(nameof(ElasticProductStats.RatingAvg)).AsDecimal(18, 4).NotNullable()
            .WithColumn(nameof(ElasticProductStats.RatingBayes)).AsDecimal(18, 4).Nullable();
    }
}
