// Stand-in for nopCommerce: written from how the plug-in calls it.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core.ComponentModel;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration;

/// <summary>Settings in the Setting table, read fresh on each call (nothing is cached).</summary>
public class SettingService : ISettingService
{
    private readonly IRepository<Setting> _settingRepository;

    static SettingService()
    {
        // Only List<string> gets a string converter here, while nopCommerce registers several list
        // and dictionary converters, so properties of other such types are skipped by
        // StoredProperties in this stub.
        TypeDescriptor.AddAttributes(typeof(List<string>), new TypeConverterAttribute(typeof(GenericListTypeConverter<string>)));
    }

    public SettingService(IRepository<Setting> settingRepository)
    {
        _settingRepository = settingRepository;
    }

    private static string KeyOf(Type type, PropertyInfo property) => (type.Name + "." + property.Name).ToLowerInvariant();

    private static IEnumerable<PropertyInfo> StoredProperties(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite
            && TypeDescriptor.GetConverter(p.PropertyType).CanConvertFrom(typeof(string)));

    /// <summary>The store's value, else the shared one (store 0) when asked or when the store is 0.</summary>
    private async Task<Setting> FindAsync(string key, int storeId, bool loadSharedValueIfNotFound)
    {
        key = key.Trim().ToLowerInvariant();
        var settings = await _settingRepository.Table.Where(s => s.Name == key && (s.StoreId == storeId || s.StoreId == 0)).ToListAsync();
        return settings.FirstOrDefault(s => s.StoreId == storeId)
            ?? (loadSharedValueIfNotFound ? settings.FirstOrDefault(s => s.StoreId == 0) : null);
    }

    private static object Convert(string value, Type type) =>
        TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);

    public async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
    {
        if (string.IsNullOrEmpty(key))
            return defaultValue;

        var setting = await FindAsync(key, storeId, loadSharedValueIfNotFound);
        return setting == null ? defaultValue : (T)Convert(setting.Value, typeof(T));
    }

    public async Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
    {
        key = key.Trim().ToLowerInvariant();
        var text = TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value) ?? string.Empty;
        var setting = await FindAsync(key, storeId, false);
        if (setting == null)
            await _settingRepository.InsertAsync(new Setting { Name = key, Value = text, StoreId = storeId });
        else
        {
            setting.Value = text;
            await _settingRepository.UpdateAsync(setting);
        }
    }

    public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() =>
        (T)await LoadSettingAsync(typeof(T), storeId);

    public ISettings LoadSetting(Type type, int storeId = 0) => LoadSettingAsync(type, storeId).GetAwaiter().GetResult();

    /// <summary>A new instance whose stored properties are read; the others keep their defaults.</summary>
    private async Task<ISettings> LoadSettingAsync(Type type, int storeId)
    {
        var settings = (ISettings)Activator.CreateInstance(type);
        var prefix = type.Name.ToLowerInvariant() + ".";
        var stored = (await _settingRepository.Table.Where(s => s.Name.StartsWith(prefix) && (s.StoreId == storeId || s.StoreId == 0)).ToListAsync())
            .OrderBy(s => s.StoreId == storeId ? 0 : 1).GroupBy(s => s.Name).ToDictionary(g => g.Key, g => g.First().Value);
        foreach (var property in StoredProperties(type))
        {
            if (!stored.TryGetValue(KeyOf(type, property), out var value))
                continue;

            // A stored value the converter rejects throws here; nopCommerce skips such a property
            // and leaves its default.
            property.SetValue(settings, Convert(value, property.PropertyType));
        }

        return settings;
    }

    public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        foreach (var property in StoredProperties(typeof(T)))
        {
            var text = TypeDescriptor.GetConverter(property.PropertyType).ConvertToInvariantString(property.GetValue(settings)) ?? string.Empty;
            var key = KeyOf(typeof(T), property);
            var setting = await FindAsync(key, storeId, false);
            if (setting == null)
                await _settingRepository.InsertAsync(new Setting { Name = key, Value = text, StoreId = storeId });
            else if (setting.Value != text)
            {
                setting.Value = text;
                await _settingRepository.UpdateAsync(setting);
            }
        }
    }

    public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
        where T : ISettings, new()
    {
        var property = (PropertyInfo)((MemberExpression)keySelector.Body).Member;
        return SetSettingAsync(KeyOf(typeof(T), property), keySelector.Compile()(settings), storeId, clearCache);
    }

    public async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var prefix = typeof(T).Name.ToLowerInvariant() + ".";
        await _settingRepository.DeleteAsync(s => s.Name.StartsWith(prefix));
    }

    /// <summary>
    /// Does nothing, and every clearCache argument is ignored, since this stub caches no settings;
    /// nopCommerce's clears its settings cache.
    /// </summary>
    public Task ClearCacheAsync() => Task.CompletedTask;
}
