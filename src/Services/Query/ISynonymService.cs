/*
 * Declares listing, inserting, updating and deleting synonym rules. It also validates a rule,
 * returning a string, and imports CSV, returning a count, or exports it.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Search.Elastic.Services.Query;

public interface ISynonymService
{
    Task<IList<ElasticSynonym>> GetAllAsync(bool enabledOnly);
    Task InsertAsync(ElasticSynonym synonym);
    Task UpdateAsync(ElasticSynonym synonym);
    Task DeleteAsync(ElasticSynonym synonym);
    string Validate(string rule);
    Task<int> ImportCsvAsync(string csv);
    Task<string> ExportCsvAsync();
}
