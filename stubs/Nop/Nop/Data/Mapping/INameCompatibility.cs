// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Data.Mapping;

/// <summary>Table and column names that differ from the entity's type and property names.</summary>
public interface INameCompatibility
{
    Dictionary<Type, string> TableNames { get; }

    Dictionary<(Type, string), string> ColumnName { get; }
}
