// Stand-in for nopCommerce: written from how the plug-in calls it.
using System.Linq.Expressions;
using Nop.Core.Configuration;

namespace Nop.Services.Configuration;

/// <summary>Stored settings; an <see cref="ISettings"/> class is stored one setting per property, keyed "class.property".</summary>
public interface ISettingService
{
    Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);

    Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);

    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

    ISettings LoadSetting(Type type, int storeId = 0);

    Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

    /// <summary>Saves one property of a settings class.</summary>
    Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
        where T : ISettings, new();

    Task DeleteSettingAsync<T>() where T : ISettings, new();

    Task ClearCacheAsync();
}
