// Stand-in for nopCommerce: written from how the plug-in calls it.
using System.Reflection;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Expressions;
using FluentMigrator.Infrastructure;
using Nop.Core;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data.Extensions;

/// <summary>
/// Builds a create-table expression for an entity from its shape. TableFor names the table through
/// NameCompatibilityManager and hands off to RetrieveTableExpressions. That method adds the
/// identity key, lets the first concrete NopEntityBuilder for the type declare its columns, then
/// maps each remaining read-write property by type. It skips enums, names already declared, and any
/// type it cannot map.
/// </summary>
public static class FluentMigratorExtensions
{
    /// <summary>Creates the entity's table: an identity key Id, the entity builder's columns, then a column for each other property of a plain type.</summary>
    public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
    {
        var builder = (CreateTableExpressionBuilder)expressionRoot.Table(NameCompatibilityManager.GetTableName(typeof(TEntity)));
        builder.RetrieveTableExpressions(typeof(TEntity));
    }

    /// <summary>Fills a table expression with the columns of the entity type.</summary>
    public static void RetrieveTableExpressions(this CreateTableExpressionBuilder builder, Type type)
    {
        builder.WithColumn(NameCompatibilityManager.GetColumnName(type, nameof(BaseEntity.Id))).AsInt32().PrimaryKey().Identity();

        var entityBuilder = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
            .SelectMany(NameCompatibilityManager.GetLoadableTypes)
            .FirstOrDefault(t => !t.IsAbstract && typeof(NopEntityBuilder<>).MakeGenericType(type).IsAssignableFrom(t));
        if (entityBuilder != null)
            ((IEntityBuilder)Activator.CreateInstance(entityBuilder)).MapEntity(builder);

        var expression = builder.Expression;
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite))
        {
            var columnName = NameCompatibilityManager.GetColumnName(type, property.Name);
            if (expression.Columns.Any(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase)))
                continue;

            var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            var canBeNull = !property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null;
            if (propertyType.IsEnum)
                continue;

            var column = builder.WithColumn(columnName);
            ICreateTableColumnOptionOrWithColumnSyntax typed;
            if (propertyType == typeof(int)) typed = column.AsInt32();
            else if (propertyType == typeof(long)) typed = column.AsInt64();
            else if (propertyType == typeof(short)) typed = column.AsInt16();
            else if (propertyType == typeof(byte)) typed = column.AsByte();
            else if (propertyType == typeof(bool)) typed = column.AsBoolean();
            else if (propertyType == typeof(decimal)) typed = column.AsDecimal(18, 4);
            else if (propertyType == typeof(double)) typed = column.AsDouble();
            else if (propertyType == typeof(float)) typed = column.AsFloat();
            else if (propertyType == typeof(DateTime)) typed = column.AsDateTime2();
            else if (propertyType == typeof(DateTimeOffset)) typed = column.AsDateTimeOffset();
            else if (propertyType == typeof(Guid)) typed = column.AsGuid();
            else if (propertyType == typeof(string)) typed = column.AsString(int.MaxValue);
            else if (propertyType == typeof(byte[])) typed = column.AsBinary(int.MaxValue);
            else
            {
                expression.Columns.Remove(expression.Columns.Last());
                continue;
            }

            if (canBeNull)
                typed.Nullable();
            else
                typed.NotNullable();
        }
    }
}
