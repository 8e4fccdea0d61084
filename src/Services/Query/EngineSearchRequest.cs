/*
 * Carries the inputs of one engine search as settable properties with no logic of its own. Every
 * list property starts as an empty list and Facets starts as a new object, so callers can add to
 * them without null checks. Keywords starts null, and the remaining scalars start at their type
 * defaults.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Listing;

namespace MelveVo.Plugin.Search.Elastic.Services.Query;

/// <summary>
/// A description of one search: scope, filters, sorting, paging and facet options.
/// </summary>
public class EngineSearchRequest
{
	/// <summary>
	/// Does nothing itself; the property initializers still run, so a new instance already holds
	/// its default lists and Facets object.
	/// </summary>
	public EngineSearchRequest()
	{
	}

	public ListingPageType PageType { get; set; }

	/// <summary>Category or manufacturer id on the listing pages.</summary>
	public int EntityId { get; set; }

	/// <summary>
	/// Unlike the lists, this has no initializer, so a new request carries a null Keywords value.
	/// </summary>
	public string Keywords { get; set; }

	public bool SearchDescriptions { get; set; }

	public int StoreId { get; set; }

	public int LanguageId { get; set; }

	public bool IgnoreAcl { get; set; }

	public bool IgnoreStoreLimitations { get; set; }

	public bool ExcludeFeaturedProducts { get; set; }

	public IList<int> CustomerRoleIds { get; set; } = new List<int>();
	public IList<int> CategoryIds { get; set; } = new List<int>();
	public IList<int> ManufacturerIds { get; set; } = new List<int>();

	/// <summary>Selected specification option ids, grouped.</summary>
	public IList<IList<int>> SpecOptionGroups { get; set; } = new List<IList<int>>();

	public int VendorId { get; set; }
	public int ProductTagId { get; set; }
	public decimal? PriceMin { get; set; }
	public decimal? PriceMax { get; set; }

	/// <summary>Null disables the filter.</summary>
	public int? ProductTypeId { get; set; }

	/// <summary>
	/// This is the only bool here that starts true; clearing it takes an explicit false.
	/// </summary>
	public bool VisibleIndividuallyOnly { get; set; } = true;

	public FacetState Facets { get; set; } = new();

	public IList<int> FacetCategoryCandidates { get; set; } = new List<int>();

	public int SortId { get; set; }

	/// <summary>
	/// Both start at zero and nothing here validates them, so a caller that sets neither sends a
	/// zero page size.
	/// </summary>
	public int PageIndex { get; set; }
	public int PageSize { get; set; }

	public bool Autocomplete { get; set; }

	public EngineRequestKind RequestKind { get; set; }

	public bool IncludeFacets { get; set; }

	public bool OutOfStockLast { get; set; }
	public bool UseStoreStats { get; set; }
	public bool RawPriceSort { get; set; }
}
