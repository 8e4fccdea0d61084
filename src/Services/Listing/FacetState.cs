/*
 * Models faceted filtering for listings. FacetState holds the filters a request selected,
 * FacetResult holds the counts reported for each facet, and FacetValue pairs one id with its
 * count. The string constants are the short query parameter names for each facet. MaxIdsPerFacet
 * holds a per-facet id limit of 50, and the id lists start empty so they can be read without null
 * checks.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelveVo.Plugin.Search.Elastic.Services.Listing
{
    public class FacetState
    {
        public const string CategoriesParam = "fc";
        public const string BrandsParam = "fb";
        public const string VendorsParam = "fv";
        public const string SpecsParam = "fs";
        public const string PriceParam = "fp";
        public const string RatingParam = "fr";
        public const string InStockParam = "fi";
        public const string OnSaleParam = "fo";
        public const string NewParam = "fn";
        public const int MaxIdsPerFacet = 50;
        public IList<int> CategoryIds { get; set; } = new List<int>();
        public IList<int> BrandIds { get; set; } = new List<int>();
        public IList<int> VendorIds { get; set; } = new List<int>();
        public IList<int> SpecOptionIds { get; set; } = new List<int>();
        public IList<IList<int>> SpecOptionGroups { get; set; } = new List<IList<int>>();
        public decimal? PriceFrom { get; set; }
        public decimal? PriceTo { get; set; }
        public int? MinRating { get; set; }
        public bool InStockOnly { get; set; }
        public bool OnSaleOnly { get; set; }
        public bool NewOnly { get; set; }
        /// <summary>
        /// IsEmpty is true only when the category, brand, vendor and spec option id lists are
        /// empty, both price bounds and the rating are null, and all three flags are false. A
        /// single bound, such as PriceFrom alone, makes it false.
        /// </summary>
        public bool IsEmpty => !CategoryIds.Any() && !BrandIds.Any() && !VendorIds.Any() && !SpecOptionIds.Any()
            && !PriceFrom.HasValue && !PriceTo.HasValue && !MinRating.HasValue
            && !InStockOnly && !OnSaleOnly && !NewOnly;
    }
    public class FacetResult
    {
        public IList<FacetValue> Categories { get; set; } = new List<FacetValue>();
        public IList<FacetValue> Brands { get; set; } = new List<FacetValue>();
        public IList<FacetValue> Vendors { get; set; } = new List<FacetValue>();
        public IList<FacetValue> SpecOptions { get; set; } = new List<FacetValue>();
        public IList<FacetValue> RatingAtLeast { get; set; } = new List<FacetValue>();
        public int InStockCount { get; set; }
        public int OnSaleCount { get; set; }
        public int NewCount { get; set; }
        public decimal? MinPrice { get; set; }
        public decimal? MaxPrice { get; set; }
    }
    public class FacetValue
    {
        public int Id { get; set; }
        public int Count { get; set; }
    }
}
