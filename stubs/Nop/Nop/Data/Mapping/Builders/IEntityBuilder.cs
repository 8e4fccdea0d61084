// Stand-in for nopCommerce: written from how the plug-in calls it.
using FluentMigrator.Builders.Create.Table;

namespace Nop.Data.Mapping.Builders;

public interface IEntityBuilder
{
    void MapEntity(CreateTableExpressionBuilder table);
}
