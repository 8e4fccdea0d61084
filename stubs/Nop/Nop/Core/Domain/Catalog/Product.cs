// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;

namespace Nop.Core.Domain.Catalog;

public class Product : BaseEntity, ILocalizedEntity, IAclSupported, IStoreMappingSupported
{
    /// <summary>
    /// nopCommerce's Product also has a ProductType property over this id; this stub has none, so
    /// cast the id to ProductType.
    /// </summary>
    public int ProductTypeId { get; set; }

    public int ParentGroupedProductId { get; set; }

    public bool VisibleIndividually { get; set; }

    public string Name { get; set; }

    public string ShortDescription { get; set; }

    public string FullDescription { get; set; }

    public string MetaKeywords { get; set; }

    public int VendorId { get; set; }

    public string Sku { get; set; }

    public string ManufacturerPartNumber { get; set; }

    public string Gtin { get; set; }

    public int WarehouseId { get; set; }

    public decimal Price { get; set; }

    public decimal OldPrice { get; set; }

    public bool CallForPrice { get; set; }

    public bool CustomerEntersPrice { get; set; }

    public int ManageInventoryMethodId { get; set; }

    public ManageInventoryMethod ManageInventoryMethod
    {
        get => (ManageInventoryMethod)ManageInventoryMethodId;
        set => ManageInventoryMethodId = (int)value;
    }

    public bool UseMultipleWarehouses { get; set; }

    public int StockQuantity { get; set; }

    public int BackorderModeId { get; set; }

    public BackorderMode BackorderMode
    {
        get => (BackorderMode)BackorderModeId;
        set => BackorderModeId = (int)value;
    }

    public bool AllowOutOfStockOrders { get; set; }

    public bool MarkAsNew { get; set; }

    public DateTime? MarkAsNewStartDateTimeUtc { get; set; }

    public DateTime? MarkAsNewEndDateTimeUtc { get; set; }

    public int ApprovedRatingSum { get; set; }

    public int ApprovedTotalReviews { get; set; }

    public bool SubjectToAcl { get; set; }

    public bool LimitedToStores { get; set; }

    public DateTime? AvailableStartDateTimeUtc { get; set; }

    public DateTime? AvailableEndDateTimeUtc { get; set; }

    public int DisplayOrder { get; set; }

    public bool Published { get; set; }

    public bool Deleted { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}
