/*
 * Counts from one queue run; the sync kicker drains again when Claimed reaches the claim batch
 * size.
 */
namespace MelveVo.Plugin.Search.Elastic.Services.Sync
{
    public class QueueRunResult
    {
        public int Claimed { get; set; }

        public int Indexed { get; set; }

        public int Deleted { get; set; }

        public int Skipped { get; set; }

        public int Failed { get; set; }

        public bool RebuildStarted { get; set; }

        public string Message { get; set; }
    }
}
