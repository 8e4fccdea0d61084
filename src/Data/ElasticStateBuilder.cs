/*
 * Maps ElasticState rows, which are looked up by a string key.
 */
using FluentMigrator.Builders.Create.Table;

using Nop.Data.Mapping.Builders;

using MelveVo.Plugin.Search.Elastic.Domain;

using MaxLengthAttribute = System.ComponentModel.DataAnnotations.MaxLengthAttribute;

namespace MelveVo.Plugin.Search.Elastic.Data;

public class ElasticStateBuilder : NopEntityBuilder<ElasticState>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Key is required, at most 200 characters long and unique, so each key has exactly one
        // stored row.
        table
            .WithColumn(nameof(ElasticState.Key)).AsString(200).NotNullable().Unique(ResourceStrings.Get("", 61620));
    }
}
