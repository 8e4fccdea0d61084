namespace MelveVo.Plugin.Search.Elastic.Services.Diagnostics;

/// <summary>
/// Outcome of comparing engine results against the SQL fallback on a golden set. The
/// mismatch details carry the specific differences so relevance regressions are
/// inspectable, not just counted.
/// </summary>
public class ParityReport
{
    public int Samples { get; set; }
    public int Matches { get; set; }
    public int Mismatches { get; set; }
    public int Skipped { get; set; }
    public string Error { get; set; }
    public IList<ParityMismatch> MismatchDetails { get; set; } = new List<ParityMismatch>();
}

public class ParityMismatch
{
    public string Description { get; set; }
    public IList<int> OnlyInEngine { get; set; } = new List<int>();
    public IList<int> OnlyInSql { get; set; } = new List<int>();
    public int EngineTotal { get; set; }
    public int SqlTotal { get; set; }
}
