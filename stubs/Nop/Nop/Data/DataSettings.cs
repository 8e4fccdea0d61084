// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Data;

/// <summary>The store's database: a PostgreSQL connection string.</summary>
public class DataSettings
{
    public string ConnectionString { get; set; }
}
