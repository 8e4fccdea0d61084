// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Catalog;

public enum ProductType
{
    SimpleProduct = 5,
    GroupedProduct = 10
}
