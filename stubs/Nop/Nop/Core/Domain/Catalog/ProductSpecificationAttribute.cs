// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Catalog;

public class ProductSpecificationAttribute : BaseEntity
{
    public int ProductId { get; set; }

    public int AttributeTypeId { get; set; }

    public int SpecificationAttributeOptionId { get; set; }

    public string CustomValue { get; set; }

    public bool AllowFiltering { get; set; }

    public int DisplayOrder { get; set; }
}
