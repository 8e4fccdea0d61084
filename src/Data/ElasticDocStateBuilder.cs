/*
 * Maps ElasticDocState to its table columns through FluentMigrator's table builder.
 */
using FluentMigrator.Builders.Create.Table;

using Nop.Data.Mapping.Builders;

using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Data;

public class ElasticDocStateBuilder : NopEntityBuilder<ElasticDocState>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // The unique constraint on ProductId allows only one row per product, and DocHash is
        // required and capped at 64 characters.
        table
            .WithColumn(nameof(ElasticDocState.ProductId)).AsInt32().NotNullable().Unique(ResourceStrings.Get("", 62529))
            .WithColumn(nameof(ElasticDocState.DocHash)).AsString(64).NotNullable();
    }
}
