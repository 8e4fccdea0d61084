/*
 * Queue row that names an entity by integer kind and id, with enqueue and not-before times, an
 * attempt count, a status, the last error, and a claim token and claim time.
 */
using Nop.Core;

namespace MelveVo.Plugin.Search.Elastic.Domain;

public class ElasticQueueItem : BaseEntity
{
    public int Kind
    {
        get; set;
    }

    public int EntityId
    {
        get; set;
    }
    public DateTime EnqueuedOnUtc
    {
        get; set;
    }

    public DateTime NotBeforeUtc
    {
        get; set;
    }

    public int Attempts
    {
        get; set;
    }

    public int Status
    {
        get; set;
    }

    public string LastError
    {
        get; set;
    }

    public string ClaimToken
    {
        get; set;
    }

    /// <summary>
    /// Nullable, unlike the other two timestamps.
    /// </summary>
    public DateTime? ClaimedOnUtc
    {
        get; set;
    }
}
