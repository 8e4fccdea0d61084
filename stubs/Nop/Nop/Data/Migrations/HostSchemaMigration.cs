// Stand-in for nopCommerce: written from how the plug-in calls it.
using FluentMigrator;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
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
        CreateTableIfNotExists<LocaleStringResource>();
        CreateTableIfNotExists<LocalizedProperty>();
        CreateTableIfNotExists<Store>();
        CreateTableIfNotExists<StoreMapping>();
        CreateTableIfNotExists<Customer>();
        CreateTableIfNotExists<CustomerRole>();
        CreateTableIfNotExists<CustomerCustomerRoleMapping>();
        CreateTableIfNotExists<AclRecord>();
        CreateTableIfNotExists<Product>();
        CreateTableIfNotExists<Category>();
        CreateTableIfNotExists<ProductCategory>();
        CreateTableIfNotExists<Manufacturer>();
        CreateTableIfNotExists<ProductManufacturer>();
        CreateTableIfNotExists<ProductTag>();
        CreateTableIfNotExists<ProductProductTagMapping>();
        CreateTableIfNotExists<SpecificationAttributeOption>();
        CreateTableIfNotExists<ProductSpecificationAttribute>();
        CreateTableIfNotExists<SpecificationAttribute>();
        CreateTableIfNotExists<ProductAttributeCombination>();
        CreateTableIfNotExists<ProductWarehouseInventory>();
        CreateTableIfNotExists<ProductReview>();
        CreateTableIfNotExists<Order>();
        CreateTableIfNotExists<OrderItem>();
        CreateTableIfNotExists<ScheduleTask>();
    }

    public override void Down()
    {
    }

    private void CreateTableIfNotExists<TEntity>() where TEntity : BaseEntity
    {
        // Tables are looked up by their mapped name, so a table that already exists is left as it
        // is, even if its columns differ, and the migration can run against an existing database.
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(TEntity))).Exists())
            Create.TableFor<TEntity>();
    }
}
