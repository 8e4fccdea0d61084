// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Catalog;

public enum SpecificationAttributeType
{
    Option = 0,
    CustomText = 10,
    CustomHtmlText = 20
}
