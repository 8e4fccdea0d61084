// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Caching;

/// <summary>Builds cache keys; the repository's callers pass none, so nothing here is called.</summary>
public interface ICacheKeyService
{
}
