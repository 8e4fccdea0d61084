using System.Collections.Generic;
using System.Linq;

namespace MelveVo.Plugin.Search.Elastic.Services.Sorting
{
    /// <summary>
    /// Well-known (and plugin-reserved) ProductSortingEnum ids.
    ///
    /// The stock nopCommerce enum's Position (0..4) and NameAsc..Newest (5..15) ids are used as-is.
    /// The plugin-only sorts use ids far outside that range (100-199).
    /// </summary>
    public static class ZendatraSortIds
    {
        public const int Position = 0;
        public const int NameAsc = 5;
        public const int NameDesc = 6;
        public const int PriceAsc = 10;
        public const int PriceDesc = 11;
        public const int Newest = 15;

        public const int BestSellers = 100;
        public const int TopRated = 101;
        public const int MostRated = 102;
        public const int BrandAsc = 103;
        public const int BrandDesc = 104;

        /// <summary>All sort ids the plugin understands (stock + custom).</summary>
        public static readonly IReadOnlyList<int> All = new[]
        {
            Position, BestSellers, PriceAsc, PriceDesc, TopRated, MostRated, BrandAsc, BrandDesc, Newest, NameAsc, NameDesc
        };

        /// <summary>The plugin's own sorts (everything else is a stock ProductSortingEnum value).</summary>
        public static readonly IReadOnlyList<int> Custom = new[] { BestSellers, TopRated, MostRated, BrandAsc, BrandDesc };

        public static bool IsKnown(int sortId) => All.Contains(sortId);

        public static bool IsCustom(int sortId) => Custom.Contains(sortId);

        /// <summary>Parses a comma separated list of sort ids, dropping unknown/duplicate values.</summary>
        public static IList<int> ParseList(string value)
        {
            var result = new List<int>();
            if (string.IsNullOrWhiteSpace(value))
                return result;

            foreach (var part in value.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
            {
                if (int.TryParse(part, out var id) && IsKnown(id) && !result.Contains(id))
                    result.Add(id);
            }

            return result;
        }
    }
}
