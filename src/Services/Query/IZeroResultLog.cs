/*
 * Declares recording a zero-result query synchronously and flushing the records asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Search.Elastic.Services.Query;

public interface IZeroResultLog
{
    void Record(string query, int storeId, int languageId);
    Task FlushAsync(CancellationToken cancellationToken = default);
}
