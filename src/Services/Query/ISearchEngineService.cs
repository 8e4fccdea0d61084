/*
 * Declares a full engine search and a search returning only product ids for given keywords,
 * language, store and customer roles, capped at maxResults. It adds an exact-code lookup whose
 * nullable result allows no match, and builds the request JSON for a given SearchStage.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Search.Elastic.Services.Query;

public interface ISearchEngineService
{
    Task<EngineSearchResult> SearchAsync(EngineSearchRequest request, CancellationToken cancellationToken = default);

    Task<IList<int>> SearchProviderIdsAsync(
        string keywords, int languageId, int storeId, IList<int> customerRoleIds, int maxResults,
        CancellationToken cancellationToken = default);

    Task<int?> FindExactCodeProductIdAsync(string keywords, int storeId, IList<int> customerRoleIds, CancellationToken cancellationToken = default);

    string BuildRequestJson(EngineSearchRequest request, SearchStage stage);
}
