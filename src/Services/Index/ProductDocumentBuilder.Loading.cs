/*
 * Loads the data a document batch needs in bulk: all non-deleted categories, localized values and
 * statistics for many ids, and the rating mean used when a product has enough reviews but no store
 * 0 Bayesian score. Id lists are split into chunks of distinct ids, so each query's IN list stays
 * bounded and the chunks run one after another.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using LinqToDB;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Search.Elastic.Services.Index;

public partial class ProductDocumentBuilder : IProductDocumentBuilder {

    /// <summary>
    /// Unpublished categories are included with their Published flag and parent id; deleted ones
    /// are left out.
    /// </summary>
    private async Task<Dictionary<int, CategoryNode>> LoadCategoriesAsync(CancellationToken cancellationToken = default) {
        var rows = await _categoryRepository.Table
            .Where(category => !category.Deleted)
            .Select(category => new { category.Id, category.Name, category.ParentCategoryId, category.Published })
            .ToListAsync(cancellationToken);

        return rows.ToDictionary(
            row => row.Id,
            row => new CategoryNode {
                Name = row.Name,
                ParentCategoryId = row.ParentCategoryId,
                Published = row.Published
            });
    }

    /// <summary>
    /// Runs one query per chunk in sequence and concatenates the rows in chunk order. Null or empty
    /// ids run no query and return an empty list.
    /// </summary>
    private static async Task<List<T>> QueryInChunksAsync<T>(IEnumerable<int> ids, Func<List<int>, IQueryable<T>> buildQuery, CancellationToken cancellationToken = default) {
        var rows = new List<T>();

        foreach (var chunk in SplitIntoChunks(ids)) {
            var page = await buildQuery(chunk).ToListAsync(cancellationToken);

            rows.AddRange(page);
        }

        return rows;
    }

    private static IEnumerable<List<int>> SplitIntoChunks(IEnumerable<int> ids) {
        if (ids == null) {
            yield break;
        }

        var chunk = new List<int>();

        // Duplicates are removed before chunking, so ids 5, 5, 7 fill one chunk as [5, 7]. A fresh
        // list follows each yield, so a chunk already handed out is never changed afterwards.
        foreach (var id in ids.Distinct()) {
            chunk.Add(id);

            if (chunk.Count >= IN_ID_CHUNK) {
                yield return chunk;

                chunk = new List<int>();
            }
        }

        if (chunk.Count > 0) {
            yield return chunk;
        }
    }

    private async Task<ILookup<int, ElasticProductStats>> LoadStatsAsync(IEnumerable<int> productIds) {
        var rows = new List<ElasticProductStats>();

        foreach (var chunk in SplitIntoChunks(productIds)) {
            var page = await _statsService.GetStatsAsync(chunk);

            // A null page or null rows from the stats service are dropped rather than failing the
            // batch.
            if (page != null) {
                rows.AddRange(page.Where(row => row is not null));
            }
        }

        // ToLookup keeps source order inside each group, so a product's rows are listed by store
        // id and then by row id.
        return rows
            .OrderBy(row => row.StoreId)
            .ThenBy(row => row.Id)
            .ToLookup(row => row.ProductId);
    }

    private async Task<BatchLocalCache> LoadLocalizedValuesAsync(string localeKeyGroup, List<string> localeKeys, List<int> languageIds, IEnumerable<int> entityIds, CancellationToken cancellationToken = default) {
        var values = new BatchLocalCache();

        if (languageIds.Count == 0) {
            return values;
        }

        var rows = await QueryInChunksAsync(entityIds, ids => from localized in _localizedPropertyRepository.Table
            where ids.Contains(localized.EntityId)
                && localized.LocaleKeyGroup == localeKeyGroup
                && localeKeys.Contains(localized.LocaleKey)
                && languageIds.Contains(localized.LanguageId)
            select new { localized.Id, localized.EntityId, localized.LanguageId, localized.LocaleKey, localized.LocaleValue }, cancellationToken);

        // Rows are added in id order and BatchLocalCache keeps the first value per key, so for a
        // duplicate entity, language and key the lowest-id row wins.
        foreach (var item in rows.OrderBy(localized => localized.Id)) {
            values.Add(item.EntityId, item.LanguageId, item.LocaleKey, item.LocaleValue);
        }

        return values;
    }

    private async Task<decimal?> GetFallbackRatingMeanAsync(ILookup<int, ElasticProductStats> stats, IList<Product> products) {
        var minReviews = GetRatingMinReviews();

        // The shared mean is fetched only if some product has at least the minimum review count
        // but no store 0 row with a Bayesian rating; otherwise the result is null.
        var hasEligibleProducts = products.Any(product =>
            product.ApprovedTotalReviews >= minReviews &&
            !stats[product.Id].Any(row => row.StoreId == 0 && row.RatingBayes.HasValue));

        if (!hasEligibleProducts) {
            return null;
        }

        var mean = await _statsService.GetRatingMeanAsync();

        // A mean of zero or less is replaced by 4.
        return mean > decimal.Zero ? mean : 4m;
    }
}
