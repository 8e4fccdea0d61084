// Stand-in for nopCommerce: written from how the plug-in calls it.
using FluentMigrator;
using FluentMigrator.Expressions;
using FluentMigrator.Infrastructure;

namespace Nop.Data;

/// <summary>A migration context that only collects expressions, used to read an entity's columns without a database.</summary>
internal class TableExpressionContext : IMigrationContext
{
    public ICollection<IMigrationExpression> Expressions { get; set; } = new List<IMigrationExpression>();

    public IQuerySchema QuerySchema => null;

    public IServiceProvider ServiceProvider => null;

    public string Connection { get; set; }
}
