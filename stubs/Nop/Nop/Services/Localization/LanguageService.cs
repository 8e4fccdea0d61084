// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Localization;

public class LanguageService : ILanguageService
{
    private readonly IRepository<Language> _languageRepository;

    public LanguageService(IRepository<Language> languageRepository)
    {
        _languageRepository = languageRepository;
    }

    /// <summary>
    /// storeId is ignored; nopCommerce keeps only languages mapped to that store.
    /// </summary>
    public async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
    {
        return await _languageRepository.Table.Where(l => showHidden || l.Published)
            .OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).ToListAsync();
    }
}
