/*
 * Declares index management for the alias, status, serving checks and the reason an index is not
 * serving. It also covers creating an index, optionally for a rebuild, finishing a bulk load,
 * swapping the alias to a named index, rolling back, and deleting an index or old generations.
 * Rounding it out are document counts and metadata reads for an index or alias, plus invalidation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Search.Elastic.Services.Index;

public interface IIndexManager
{
    string GetAliasName();

    Task<IndexStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    Task<bool> IsServingAsync();
    Task<IndexMeta> GetServingMetaAsync();
    Task<string> GetServingIndexNameAsync();
    Task<string> GetNotServingReasonAsync();
    Task<IndexCreateResult> CreateIndexAsync(bool forRebuild, CancellationToken cancellationToken = default);
    Task<bool> FinishBulkLoadAsync(string indexName, CancellationToken cancellationToken = default);
    Task<bool> SwapAliasAsync(string newIndexName, CancellationToken cancellationToken = default);
    Task<bool> RollbackAsync(CancellationToken cancellationToken = default);
    Task<bool> DeleteIndexAsync(string indexName, CancellationToken cancellationToken = default);
    Task DeleteOldGenerationsAsync(CancellationToken cancellationToken = default);
    Task<long> CountAsync(string indexOrAlias, CancellationToken cancellationToken = default);
    Task<IndexMeta> GetIndexMetaAsync(string indexOrAlias, CancellationToken cancellationToken = default);

    void Invalidate();
}
