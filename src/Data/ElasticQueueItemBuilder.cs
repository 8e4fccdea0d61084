/*
 * Maps ElasticQueueItem columns, including an index on EnqueuedOnUtc and length limits on the
 * error and claim-token text.
 */
using FluentMigrator.Builders.Create.Table;

using Nop.Data.Mapping.Builders;

using MelveVo.Plugin.Search.Elastic.Domain;

using MaxLengthAttribute = System.ComponentModel.DataAnnotations.MaxLengthAttribute;

namespace MelveVo.Plugin.Search.Elastic.Data;

public class ElasticQueueItemBuilder : NopEntityBuilder<ElasticQueueItem>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // EnqueuedOnUtc is stored as datetime2 and has a named index, so queries that filter or
        // sort on enqueue time can use it. LastError is capped at 1000 characters and ClaimToken
        // at 64, and both may be null.
        table
            .WithColumn(nameof(ElasticQueueItem.Kind)).AsInt32().NotNullable()
            .WithColumn(nameof(ElasticQueueItem.EntityId)).AsInt32().NotNullable()
            .WithColumn(nameof(ElasticQueueItem.EnqueuedOnUtc)).AsDateTime2().NotNullable().Indexed(ResourceStrings.Get("", 59313))
            .WithColumn(nameof(ElasticQueueItem.LastError)).AsString(1000).Nullable()
            .WithColumn(nameof(ElasticQueueItem.ClaimToken)).AsString(64).Nullable();
    }
}
