// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Configuration;

/// <summary>The distributed cache section.</summary>
public class DistributedCacheConfig
{
    public DistributedCacheType DistributedCacheType { get; set; } = DistributedCacheType.Memory;
}
