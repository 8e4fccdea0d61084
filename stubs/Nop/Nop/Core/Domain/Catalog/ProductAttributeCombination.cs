// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Catalog;

public class ProductAttributeCombination : BaseEntity
{
    public int ProductId { get; set; }

    public string Sku { get; set; }

    public string ManufacturerPartNumber { get; set; }

    public string Gtin { get; set; }

    public int StockQuantity { get; set; }

    public bool AllowOutOfStockOrders { get; set; }
}
