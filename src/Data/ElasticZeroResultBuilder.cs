/*
 * Maps ElasticZeroResult and configures only Query, as a required string of at most 400
 * characters.
 */
using FluentMigrator.Builders.Create.Table;

using Nop.Data.Mapping.Builders;

using MelveVo.Plugin.Search.Elastic.Domain;

using MaxLengthAttribute = System.ComponentModel.DataAnnotations.MaxLengthAttribute;

namespace MelveVo.Plugin.Search.Elastic.Data;

public class ElasticZeroResultBuilder : NopEntityBuilder<ElasticZeroResult>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // The 400-character limit matches the Query column of ElasticGoldenQuery.
        table
            .WithColumn(nameof(ElasticZeroResult.Query)).AsString(400).NotNullable();
    }
}
