/*
 * Holds the progress of one index rebuild as settable properties: a status and reason, the target
 * index, item counts, and nullable UTC start and finish times.
 */
using System;
using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync
{
    public class RebuildState
    {
        public RebuildStatus Status { get; set; }

        public string Reason { get; set; }

        public string IndexName { get; set; }

        public int Total { get; set; }

        public int Processed { get; set; }

        public int Failed { get; set; }

        public DateTime? StartedOnUtc { get; set; }

        public DateTime? FinishedOnUtc { get; set; }

        public string Message { get; set; }
    }
}
