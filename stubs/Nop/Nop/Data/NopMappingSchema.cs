// Stand-in for nopCommerce: written from how the plug-in calls it.
using FluentMigrator.Builders.Create.Table;
using System.Linq.Expressions;
using FluentMigrator.Expressions;
using LinqToDB;
using LinqToDB.Mapping;
using Nop.Data.Extensions;
using Nop.Data.Mapping;

namespace Nop.Data;

/// <summary>Maps each entity to its table and to the columns its table was created with.</summary>
public static class NopMappingSchema
{
    private static readonly object _lock = new();
    private static readonly HashSet<Type> _mapped = [];

    public static MappingSchema MappingSchema { get; } = new();

    /// <summary>The columns TableFor creates for the type.</summary>
    public static CreateTableExpression GetTableExpression(Type type)
    {
        var expression = new CreateTableExpression { TableName = NameCompatibilityManager.GetTableName(type) };
        new CreateTableExpressionBuilder(expression, new TableExpressionContext()).RetrieveTableExpressions(type);
        return expression;
    }

    public static DataOptions GetDataOptions<TEntity>(string connectionString)
    {
        lock (_lock)
        {
            if (_mapped.Add(typeof(TEntity)))
            {
                var expression = GetTableExpression(typeof(TEntity));
                var entity = new FluentMappingBuilder(MappingSchema).Entity<TEntity>().HasTableName(expression.TableName);
                foreach (var property in typeof(TEntity).GetProperties())
                {
                    var parameter = Expression.Parameter(typeof(TEntity));
                    var member = Expression.Lambda<Func<TEntity, object>>(Expression.Convert(Expression.Property(parameter, property), typeof(object)), parameter);
                    var column = expression.Columns.FirstOrDefault(c => c.Name == NameCompatibilityManager.GetColumnName(typeof(TEntity), property.Name));
                    if (column == null)
                    {
                        entity.Property(member).IsNotColumn();
                        continue;
                    }

                    var map = entity.Property(member).HasColumnName(column.Name);
                    if (column.IsPrimaryKey)
                        map.IsPrimaryKey().IsIdentity();
                }

                entity.Build();
            }
        }

        // This stub always configures PostgreSQL, while nopCommerce picks its data provider from
        // its data settings.
        return new DataOptions().UsePostgreSQL(connectionString).UseMappingSchema(MappingSchema);
    }
}
