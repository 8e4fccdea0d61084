// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core;

/// <summary>Base class of every stored entity.</summary>
public abstract class BaseEntity
{
    public int Id { get; set; }
}
