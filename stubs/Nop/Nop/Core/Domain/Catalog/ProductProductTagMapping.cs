// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Catalog;

public class ProductProductTagMapping : BaseEntity
{
    public int ProductId { get; set; }

    public int ProductTagId { get; set; }
}
