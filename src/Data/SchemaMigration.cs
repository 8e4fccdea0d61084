/*
 * Installation migration that creates seven plugin tables from their entity mappings, adds three
 * unique indexes on natural keys, and drops the tables on rollback. Each table, index and drop
 * step first checks the schema, so running Up or Down again on a partly built database skips what
 * already exists or is already gone. Up must create the tables before their indexes, and Down
 * drops the tables in the reverse of their creation order.
 */
using FluentMigrator;
using Nop.Core;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Data;

/// <summary>
/// Creates the plugin's persistence tables.
/// </summary>
[NopMigration("2026/10/09 14:00:00:0000000", "MelveVo.ElasticSearch base schema", MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
    /// <summary>
    /// The existence checks in Up look indexes up by these names, so a renamed constant would not
    /// match an index already created under the old name.
    /// </summary>
    private const string QueueIndex = "UX_ZENDATRA_Elastic_Queue_Kind_EntityId";
    private const string ProductStatsIndex = "UX_ZENDATRA_Elastic_ProductStats_ProductId_StoreId";
    private const string ZeroResultIndex = "UX_ZENDATRA_Elastic_ZeroResult_Query_StoreId_LanguageId";

    public override void Up()
    {
        CreateTableIfNotExists<ElasticQueueItem>();
        CreateTableIfNotExists<ElasticDocState>();
        CreateTableIfNotExists<ElasticProductStats>();
        CreateTableIfNotExists<ElasticSynonym>();
        CreateTableIfNotExists<ElasticZeroResult>();
        CreateTableIfNotExists<ElasticGoldenQuery>();
        CreateTableIfNotExists<ElasticState>();

        // Natural-key unique indexes: one queue row per (Kind, EntityId), one stats row per
        // (ProductId, StoreId), one zero-result row per (Query, StoreId, LanguageId).
        string queueTable = NameCompatibilityManager.GetTableName(typeof(ElasticQueueItem));
        // Skipping an index that already exists lets Up run again without failing on a duplicate
        // index name.
        if (!Schema.Table(queueTable).Index(QueueIndex).Exists())
        {
            // Creating a unique index fails if the table already holds rows with duplicate key
            // values.
            Create.Index(QueueIndex).OnTable(queueTable)
                .OnColumn(nameof(ElasticQueueItem.Kind)).Ascending()
                .OnColumn(nameof(ElasticQueueItem.EntityId)).Ascending()
                .WithOptions().Unique();
        }

        string statsTable = NameCompatibilityManager.GetTableName(typeof(ElasticProductStats));
        if (!Schema.Table(statsTable).Index(ProductStatsIndex).Exists())
        {
            Create.Index(ProductStatsIndex).OnTable(statsTable)
                .OnColumn(nameof(ElasticProductStats.ProductId)).Ascending()
                .OnColumn(nameof(ElasticProductStats.StoreId)).Ascending()
                .WithOptions().Unique();
        }

        string zeroResultTable = NameCompatibilityManager.GetTableName(typeof(ElasticZeroResult));
        if (!Schema.Table(zeroResultTable).Index(ZeroResultIndex).Exists())
        {
            Create.Index(ZeroResultIndex).OnTable(zeroResultTable)
                .OnColumn(nameof(ElasticZeroResult.Query)).Ascending()
                .OnColumn(nameof(ElasticZeroResult.StoreId)).Ascending()
                .OnColumn(nameof(ElasticZeroResult.LanguageId)).Ascending()
                .WithOptions().Unique();
        }
    }

    /// <summary>
    /// Dropping a table also removes its indexes, so no separate index deletion is needed.
    /// </summary>
    public override void Down()
    {
        DropTableIfExists<ElasticState>();
        DropTableIfExists<ElasticGoldenQuery>();
        DropTableIfExists<ElasticZeroResult>();
        DropTableIfExists<ElasticSynonym>();
        DropTableIfExists<ElasticProductStats>();
        DropTableIfExists<ElasticDocState>();
        DropTableIfExists<ElasticQueueItem>();
    }

    private void CreateTableIfNotExists<TEntity>() where TEntity : BaseEntity
    {
        // Both the existence check and the creation use the name from NameCompatibilityManager, so
        // they refer to the same table.
        string tableName = NameCompatibilityManager.GetTableName(typeof(TEntity));
        if (!Schema.Table(tableName).Exists())
            Create.TableFor<TEntity>();
    }

    private void DropTableIfExists<TEntity>() where TEntity : BaseEntity
    {
        string tableName = NameCompatibilityManager.GetTableName(typeof(TEntity));
        // The check keeps Down from failing when the table was never created or was already
        // dropped.
        if (Schema.Table(tableName).Exists())
            Delete.Table(tableName);
    }
}
