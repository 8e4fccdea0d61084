namespace MelveVo.Plugin.Search.Elastic.Services.Query;

/// <summary>
/// Per-search match switches.
/// </summary>
public class RelevanceOptions
{
	public RelevanceOptions()
	{
	}

	public int LanguageId { get; set; }
	public bool SearchDescriptions { get; set; }

	public bool ScoreShortDescription { get; set; }

	public ElasticSearchSettings Settings { get; set; }

	/// <summary>
	/// The catalog's unit tokens joined with commas.
	/// </summary>
	public string UnitTokens { get; set; }
}
