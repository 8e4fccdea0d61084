/*
 * Holds the outcome of one engine search as plain properties. ProductIds starts as an empty list,
 * while Suggestion, Error, Facets and both price bounds stay null and Success stays false until
 * set.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Listing;

namespace MelveVo.Plugin.Search.Elastic.Services.Query;

public class EngineSearchResult
{
	public EngineSearchResult()
	{
	}

	public IList<int> ProductIds { get; set; } = new List<int>();
	public int TotalCount { get; set; }

	/// <summary>The stage the engine resolved the search at.</summary>
	public SearchStage Stage { get; set; }

	public string Suggestion { get; set; }

	public long TookMs { get; set; }
	public bool Success { get; set; }
	public string Error { get; set; }

	public FacetResult Facets { get; set; }

	public decimal? MinPrice { get; set; }
	public decimal? MaxPrice { get; set; }
}
