/*
 * Holds the derived forms of one query text as plain properties. Every string starts empty and
 * every list starts empty, so a new instance reports IsEmpty.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Search.Elastic.Services.Query;

public class NormalizedQuery
{
	public NormalizedQuery()
	{
	}

	public bool LooksLikeCode { get; set; }

	/// <summary>
	/// A Tokens list set to null counts as empty, the same as a list with no items.
	/// </summary>
	public bool IsEmpty => Tokens == null || Tokens.Count == 0;

	public string Display { get; set; } = string.Empty;

	public string Text { get; set; } = string.Empty;

	public IList<string> Phrases { get; set; } = new List<string>();

	public IList<string> Tokens { get; set; } = new List<string>();

	public IList<string> Words { get; set; } = new List<string>();

	public string Compact { get; set; } = string.Empty;

	public IList<string> GtinForms { get; set; } = new List<string>();

	public IList<string> CompactNGrams { get; set; } = new List<string>();
}
