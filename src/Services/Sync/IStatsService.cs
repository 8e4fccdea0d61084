using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// Best-seller and rating statistics behind the sort options.
/// </summary>
public interface IStatsService
{
    Task RefreshAsync(CancellationToken cancellationToken = default);

    Task<bool> IsStatsReadyAsync();

    Task<decimal> GetRatingMeanAsync();

    Task<IList<ElasticProductStats>> GetStatsAsync(IList<int> productIds);
}
