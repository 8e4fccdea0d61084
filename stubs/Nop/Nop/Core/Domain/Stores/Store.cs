// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Stores;

public class Store : BaseEntity
{
    public string Name { get; set; }

    public string Url { get; set; }

    public int DisplayOrder { get; set; }

    public int DefaultLanguageId { get; set; }

    public bool Deleted { get; set; }
}
