namespace MelveVo.Plugin.Search.Elastic.Services.Diagnostics;

/// <summary>
/// Outcome of running every stored golden query through the search path and measuring the
/// ranking against the stored expectations — per query precision/rank and an aggregate
/// score.
/// </summary>
public class GoldenSetReport
{
    public int Queries { get; set; }
    public decimal PrecisionAt3 { get; set; }
    public decimal MrrAt10 { get; set; }
    public decimal ZeroResultRate { get; set; }
    public decimal CodeTop1 { get; set; }
    public string Error { get; set; }
    public IList<GoldenQueryResult> Results { get; set; } = new List<GoldenQueryResult>();
}

public class GoldenQueryResult
{
    public int GoldenQueryId { get; set; }
    public string Query { get; set; }
    public IList<int> ExpectedProductIds { get; set; } = new List<int>();

    /// <summary>What the search served, in rank order.</summary>
    public IList<int> ActualProductIds { get; set; } = new List<int>();

    /// <summary>1-based rank of the first expected product served, 0 when none was hit.</summary>
    public int FirstExpectedRank { get; set; }

    /// <summary>Share of the expected products present in the top 3.</summary>
    public decimal PrecisionAt3 { get; set; }

    /// <summary>Total served by the engine.</summary>
    public int TotalCount { get; set; }

    public bool IsCode { get; set; }
}
