// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.Localization;

namespace Nop.Services.Localization;

public interface ILanguageService
{
    /// <summary>The languages by display order; only published ones unless showHidden.</summary>
    Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
}
