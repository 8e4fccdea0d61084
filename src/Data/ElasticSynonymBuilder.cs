/*
 * Maps ElasticSynonym and configures only its Rule column, as a required string of at most 2000
 * characters.
 */
using Nop.Data.Mapping.Builders;

using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Data;

public class ElasticSynonymBuilder : NopEntityBuilder<ElasticSynonym>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table
            .WithColumn(nameof(ElasticSynonym.Rule)).AsString(2000).NotNullable();
    }
}
