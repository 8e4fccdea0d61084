// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Caching;

/// <summary>Cache key prefixes of an entity type.</summary>
public static class NopEntityCacheDefaults<TEntity> where TEntity : BaseEntity
{
    public static string EntityTypeName => typeof(TEntity).Name.ToLowerInvariant();

    /// <summary>The prefix of every cached list of the entity.</summary>
    public static string AllPrefix => $"Nop.{EntityTypeName}.all.";
}
