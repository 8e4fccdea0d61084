// Stand-in for nopCommerce: written from how the plug-in calls it.
using System.Reflection;

namespace Nop.Data.Mapping;

/// <summary>Table and column names of entities, from every loaded <see cref="INameCompatibility"/>.</summary>
public static class NameCompatibilityManager
{
    private static readonly object _lock = new();
    private static Assembly[] _scanned = [];
    private static List<INameCompatibility> _compatibilities = [];

    private static IEnumerable<INameCompatibility> Compatibilities
    {
        get
        {
            lock (_lock)
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies().Except(_scanned).ToArray();
                if (assemblies.Length > 0)
                {
                    _compatibilities.AddRange(assemblies.Where(a => !a.IsDynamic).SelectMany(GetLoadableTypes)
                        .Where(t => typeof(INameCompatibility).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                        .Select(t => (INameCompatibility)Activator.CreateInstance(t)));
                    _scanned = _scanned.Concat(assemblies).ToArray();
                }

                return _compatibilities.ToList();
            }
        }
    }

    public static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.Where(t => t != null);
        }
    }

    /// <summary>The mapped table name; a blank or missing one falls back to the type's name.</summary>
    public static string GetTableName(Type type)
    {
        var name = Compatibilities.Select(c => c.TableNames.GetValueOrDefault(type)).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
        return name ?? type.Name;
    }

    /// <summary>The mapped column name; a blank or missing one falls back to the property's name.</summary>
    public static string GetColumnName(Type type, string propertyName)
    {
        var name = Compatibilities.Select(c => c.ColumnName.GetValueOrDefault((type, propertyName))).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
        return name ?? propertyName;
    }
}
