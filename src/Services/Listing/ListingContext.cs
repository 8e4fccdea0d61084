/*
 * Carries per-request listing state: the customer roles, the page type and entity, the query and
 * facet filters, the store, the language and the sort. It also holds what later steps record, such
 * as the executor, the last engine result, price probe flags, autocomplete products and whether
 * facets were rendered.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Query;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Search.Elastic.Services.Listing
{
    public class ListingContext
    {
        public IList<int> CustomerRoleIds { get; set; } = new List<int>();
        public ListingPageType PageType { get; set; }
        public int EntityId { get; set; }
        public string Query { get; set; }
        public FacetState Facets { get; set; } = new FacetState();
        public bool IsAdvancedSearch { get; set; }
        public int StoreId { get; set; }
        public int LanguageId { get; set; }
        public int? RequestedSortId { get; set; }
        public int EffectiveSortId { get; set; }
        public bool InScope { get; set; }
        /// <summary>
        /// IsListing is true for every page type except None, and IsSearch only for Search and
        /// Autocomplete.
        /// </summary>
        public bool IsListing => PageType != ListingPageType.None;
        public bool IsSearch => PageType == ListingPageType.Search || PageType == ListingPageType.Autocomplete;
        public ListingExecutor Executor { get; set; }
        public EngineSearchResult LastResult { get; set; }
        public bool ExpectsPriceProbes { get; set; }
        public bool PriceAscProbeServed { get; set; }
        public bool PriceDescProbeServed { get; set; }
        public IList<Product> AutocompleteProducts { get; set; }
        public bool FacetsRendered { get; set; }
    }
}
