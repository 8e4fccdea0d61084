// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Configuration;

public enum DistributedCacheType
{
    Memory,
    SqlServer,
    Redis
}
