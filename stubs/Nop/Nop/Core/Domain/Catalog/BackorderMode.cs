// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Catalog;

public enum BackorderMode
{
    NoBackorders = 0,
    AllowQtyBelow0 = 1
}
