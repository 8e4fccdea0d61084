/*
 * Sets column lengths and nullability for the string properties of ElasticGoldenQuery rows.
 */
using FluentMigrator.Builders.Create.Table;

using Nop.Data.Mapping.Builders;

using MelveVo.Plugin.Search.Elastic.Domain;

using MaxLengthAttribute = System.ComponentModel.DataAnnotations.MaxLengthAttribute;

namespace MelveVo.Plugin.Search.Elastic.Data;

public class ElasticGoldenQueryBuilder : NopEntityBuilder<ElasticGoldenQuery>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Query is required and capped at 400 characters. ExpectedProductIds is stored as one
        // string of up to 2000 characters, Notes holds up to 1000, and both may be null.
        table
            .WithColumn(nameof(ElasticGoldenQuery.Query)).AsString(400).NotNullable()
            .WithColumn(nameof(ElasticGoldenQuery.ExpectedProductIds)).AsString(2000).Nullable()
            .WithColumn(nameof(ElasticGoldenQuery.Notes)).AsString(1000).Nullable();
    }
}
