// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Data.Migrations;

public enum MigrationProcessType
{
    NoMatter,
    Installation,
    Update
}
