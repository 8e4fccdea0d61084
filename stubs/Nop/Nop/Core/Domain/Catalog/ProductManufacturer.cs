// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Catalog;

public class ProductManufacturer : BaseEntity
{
    public int ProductId { get; set; }

    public int ManufacturerId { get; set; }

    public bool IsFeaturedProduct { get; set; }

    public int DisplayOrder { get; set; }
}
