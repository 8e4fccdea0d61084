// Stand-in for nopCommerce: written from how the plug-in calls it.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Localization;

public class LocalizationService : ILocalizationService
{
    private readonly IRepository<LocaleStringResource> _resourceRepository;
    private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;
    private readonly IRepository<Language> _languageRepository;
    private readonly IWorkContext _workContext;

    public LocalizationService(IRepository<LocaleStringResource> resourceRepository,
        IRepository<LocalizedProperty> localizedPropertyRepository,
        IRepository<Language> languageRepository,
        IWorkContext workContext)
    {
        _languageRepository = languageRepository;
        _resourceRepository = resourceRepository;
        _localizedPropertyRepository = localizedPropertyRepository;
        _workContext = workContext;
    }

    public async Task<string> GetResourceAsync(string resourceKey)
    {
        return await GetResourceAsync(resourceKey, (await _workContext.GetWorkingLanguageAsync()).Id);
    }

    public async Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true,
        string defaultValue = "", bool returnEmptyIfNotFound = false)
    {
        var key = (resourceKey ?? string.Empty).Trim().ToLowerInvariant();
        var value = await _resourceRepository.Table
            .Where(r => r.LanguageId == languageId && r.ResourceName.ToLower() == key)
            .Select(r => r.ResourceValue)
            .FirstOrDefaultAsync();
        if (value != null)
            return value;

        // logIfNotFound is ignored, so a missing resource is never logged; nopCommerce writes a
        // warning to the log for it.
        if (returnEmptyIfNotFound)
            return string.Empty;

        return string.IsNullOrEmpty(defaultValue) ? resourceKey : defaultValue;
    }

    public async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
        int? languageId = null) where TEntity : BaseEntity, ILocalizedEntity
    {
        var ownValue = keySelector.Compile()(entity);
        if (keySelector.Body is not MemberExpression { Member: PropertyInfo property })
            return ownValue;

        var language = languageId ?? (await _workContext.GetWorkingLanguageAsync()).Id;
        var group = typeof(TEntity).Name;
        var localized = await _localizedPropertyRepository.Table
            .Where(lp => lp.EntityId == entity.Id && lp.LanguageId == language && lp.LocaleKeyGroup == group && lp.LocaleKey == property.Name)
            .Select(lp => lp.LocaleValue)
            .FirstOrDefaultAsync();

        return string.IsNullOrEmpty(localized) ? ownValue : (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromInvariantString(localized);
    }

    public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
    {
        var key = $"{NopLocalizationDefaults.EnumLocaleStringResourcesPrefix}{typeof(TEnum)}.{enumValue}";
        var language = languageId ?? (await _workContext.GetWorkingLanguageAsync()).Id;
        var value = await GetResourceAsync(key, language, false, string.Empty, true);

        // Falls back to the bare value name; nopCommerce splits that name into separate words
        // first.
        return string.IsNullOrEmpty(value) ? enumValue.ToString() : value;
    }

    public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
    {
        var languageIds = languageId.HasValue
            ? new List<int> { languageId.Value }
            : await _languageRepository.Table.Select(l => l.Id).ToListAsync();
        var names = resources.Keys.Select(k => k.ToLowerInvariant()).ToList();

        foreach (var id in languageIds)
        {
            var existing = (await _resourceRepository.Table.Where(r => r.LanguageId == id && names.Contains(r.ResourceName.ToLower())).ToListAsync())
                .GroupBy(r => r.ResourceName.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());
            var added = new List<LocaleStringResource>();
            foreach (var (name, value) in resources)
            {
                if (existing.TryGetValue(name.ToLowerInvariant(), out var resource))
                {
                    resource.ResourceValue = value;
                    await _resourceRepository.UpdateAsync(resource);
                }
                else
                    added.Add(new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value });
            }

            if (added.Count > 0)
                await _resourceRepository.InsertAsync(added);
        }
    }

    public async Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
    {
        var names = resourceNames.Select(k => k.ToLowerInvariant()).ToList();
        await _resourceRepository.DeleteAsync(r => names.Contains(r.ResourceName.ToLower()) && (languageId == null || r.LanguageId == languageId));
    }
}
