// Stand-in for nopCommerce: written from how the plug-in calls it.
using FluentMigrator;
using Nop.Core;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Data.Extensions;
using Nop.Data.Mapping;

namespace Nop.Data.Migrations;

/// <summary>Creates the store's own tables that do not exist yet; one line per entity.</summary>
[NopMigration("2020/01/01 00:00:00:0000000", "Store base schema", MigrationProcessType.Installation)]
public class HostSchemaMigration : Migration
{
    public override void Up()
    {
        CreateTableIfNotExists<Setting>();
        CreateTableIfNotExists<Log>();
        CreateTableIfNotExists<Language>();
    }

    public override void Down()
    {
    }

    private void CreateTableIfNotExists<TEntity>() where TEntity : BaseEntity
    {
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(TEntity))).Exists())
            Create.TableFor<TEntity>();
    }
}
