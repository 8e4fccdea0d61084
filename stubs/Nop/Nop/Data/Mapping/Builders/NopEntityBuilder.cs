// Stand-in for nopCommerce: written from how the plug-in calls it.
using FluentMigrator.Builders.Create.Table;

namespace Nop.Data.Mapping.Builders;

/// <summary>Declares the columns of an entity's table that differ from the defaults for their types.</summary>
public abstract class NopEntityBuilder<TEntity> : IEntityBuilder where TEntity : Nop.Core.BaseEntity
{
    public abstract void MapEntity(CreateTableExpressionBuilder table);
}
