namespace MelveVo.Plugin.Search.Elastic.Services.Diagnostics;

/// <summary>
/// Outcome of an admin analyzer check: the tokens the selected analyzer produced for a
/// piece of text.
/// </summary>
public class AnalyzeResult
{
    public bool Success { get; set; }
    public string Error { get; set; }
    public string Analyzer { get; set; }
    public IList<string> Tokens { get; set; } = new List<string>();
}
