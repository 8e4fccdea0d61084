// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Domain.Stores;

/// <summary>Shows one entity in one store.</summary>
public class StoreMapping : BaseEntity
{
    public int EntityId { get; set; }

    public string EntityName { get; set; }

    public int StoreId { get; set; }
}
