// Stand-in for nopCommerce: written from how the plug-in calls it.
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Domain.Localization;

namespace Nop.Services.Localization;

public interface ILocalizationService
{
    /// <summary>The resource in the working language.</summary>
    Task<string> GetResourceAsync(string resourceKey);

    /// <summary>
    /// The resource in the language; when missing, empty if asked for, else the default value
    /// when given, else the key.
    /// </summary>
    Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true,
        string defaultValue = "", bool returnEmptyIfNotFound = false);

    /// <summary>The entity's property translated into the language, else its own value.</summary>
    Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
        int? languageId = null) where TEntity : BaseEntity, ILocalizedEntity;

    /// <summary>The enum value's resource ("Enums.{type}.{value}"), else its name.</summary>
    Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;

    /// <summary>Adds or replaces the resources in the language, or in every language when none is given.</summary>
    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);

    /// <summary>Deletes the resources from the language, or from every language when none is given.</summary>
    Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);
}
