/*
 * Declares building index documents for product ids against index metadata. It also pages through
 * eligible product ids by an after-id cursor and take count, and counts them.
 */
using Nop.Core.Domain.Catalog;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Search.Elastic.Services.Index;

public interface IProductDocumentBuilder
{
    Task<IList<ProductDocument>> BuildAsync(IList<int> productIds, IndexMeta meta, CancellationToken cancellationToken = default);
    Task<IList<int>> GetEligibleProductIdsAsync(int afterId, int take, CancellationToken cancellationToken = default);
    Task<int> CountEligibleProductsAsync(CancellationToken cancellationToken = default);
}
