using System.Text.Json.Nodes;
using System.Globalization;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Listing;

namespace MelveVo.Plugin.Search.Elastic.Services.Query;

/// <summary>
/// Composes the Elasticsearch Query DSL filter clauses for a storefront listing search:
/// visibility, scope, narrowing and facet selections.
/// </summary>
public static class FilterBuilder
{
    /// <summary>Date math keyword for the current moment.</summary>
    private const string Now = "now/m";

    /// <summary>
    /// A bounds object with the given lower and upper bound wrapped in a <c>range</c>;
    /// a missing bound is omitted.
    /// </summary>
    private static JsonObject PriceRange(decimal? gte, decimal? lte)
    {
        var bounds = new JsonObject();
        if (gte.HasValue)
        {
            bounds["gte"] = gte.Value;
        }

        if (lte.HasValue)
        {
            bounds["lte"] = lte.Value;
        }

        return QueryDsl.Range(d.a("", 59409), bounds);
    }

    /// <summary>
    /// Normalizes an id collection to its distinct values greater than zero.
    /// </summary>
    public static List<int> CleanIds(IEnumerable<int> ids)
    {
        if (ids != null)
        {
            return ids.Where(id => id > 0).Distinct().ToList();
        }

        return new List<int>();
    }

    /// <summary>
    /// Formats a moment as the UTC instant handed to Elasticsearch (normalizing local to UTC).
    /// </summary>
    public static string FormatUtc(DateTime value)
    {
        var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
        return utc.ToString(d.a("", 58071), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Availability clause for the current moment; see <see cref="Availability(string)"/>.
    /// </summary>
    public static JsonObject Availability()
    {
        return Availability(d.a("", 62354));
    }

    /// <summary>
    /// Availability clause for a given UTC <paramref name="nowUtc"/> instant.
    /// </summary>
    public static JsonObject Availability(DateTime nowUtc)
    {
        return Availability(FormatUtc(nowUtc));
    }

    /// <summary>
    /// Availability clause for <paramref name="moment"/>: excludes products whose availability
    /// window starts after or ends before that moment. An empty moment falls back to the default.
    /// </summary>
    public static JsonObject Availability(string moment)
    {
        var instant = string.IsNullOrEmpty(moment) ? d.a("", 59267) : moment;
        var outsideWindow = new JsonArray();
        outsideWindow.Add(QueryDsl.Range(d.a("", 63459), d.a("", 58696), instant));
        outsideWindow.Add(QueryDsl.Range(d.a("", 61000), d.a("", 62339), instant));
        return QueryDsl.Bool(mustNot: outsideWindow);
    }

    /// <summary>
    /// The "new" window clause: the flag must be set and neither window bound may exclude the
    /// current moment.
    /// </summary>
    public static JsonObject NewWindow()
    {
        var flag = new JsonArray();
        flag.Add(QueryDsl.Term(d.a("", 57371), true));

        var branches = new JsonArray();
        branches.Add(QueryDsl.Range(d.a("", 61726), d.a("", 57978), d.a("", 63179)));
        branches.Add(QueryDsl.Range(d.a("", 63663), d.a("", 61391), d.a("", 63179)));

        return QueryDsl.Bool(filter: flag, mustNot: branches);
    }

    /// <summary>
    /// Visibility filter array for an optional moment; see
    /// <see cref="BuildVisibilityFilters(int, IList{int}, bool, bool, bool, string)"/>.
    /// </summary>
    public static JsonArray BuildVisibilityFilters(
        int storeId,
        IList<int> customerRoleIds,
        bool visibleIndividuallyOnly,
        bool ignoreStoreLimitations,
        bool ignoreAcl,
        DateTime? availableAtUtc = null)
    {
        return BuildVisibilityFilters(storeId, customerRoleIds, visibleIndividuallyOnly,
            ignoreStoreLimitations, ignoreAcl, availableAtUtc.HasValue ? FormatUtc(availableAtUtc.Value) : d.a("", 61978));
    }

    /// <summary>
    /// Builds the product visibility/scope filters: the published flag, <c>VisibleIndividually</c>
    /// (when requested), the store limitation (store 0 or <paramref name="storeId"/>), the ACL
    /// limitation (role 0 or one of the customer's roles) and the availability window at
    /// <paramref name="availableAt"/>.
    /// </summary>
    public static JsonArray BuildVisibilityFilters(
        int storeId,
        IList<int> customerRoleIds,
        bool visibleIndividuallyOnly,
        bool ignoreStoreLimitations,
        bool ignoreAcl,
        string availableAt)
    {
        var visibility = new JsonArray();
        visibility.Add(QueryDsl.Term(d.a("", 63720), true));

        if (visibleIndividuallyOnly)
        {
            visibility.Add(QueryDsl.Term(d.a("", 58639), true));
        }

        if (!ignoreStoreLimitations && storeId > 0)
        {
            visibility.Add(QueryDsl.Terms(d.a("", 59500), new[] { 0, storeId }));
        }

        if (!ignoreAcl)
        {
            var roleIds = new List<int> { 0 };
            roleIds.AddRange(CleanIds(customerRoleIds));

            visibility.Add(QueryDsl.Terms(d.a("", 62341), roleIds));
        }

        visibility.Add(Availability(availableAt));

        return visibility;
    }

    /// <summary>
    /// Builds the full scoping/narrowing base filters (visibility + scope + narrowing) for a request.
    /// </summary>
    public static JsonArray BuildBaseFilters(EngineSearchRequest request)
    {
        return BuildBaseFilters(request, true);
    }

    /// <summary>
    /// Scoping base filters; with <c>includeNarrowing</c> false the narrowing clauses (specs, price)
    /// are omitted, and on a search listing the vendor, category and manufacturer clauses too.
    /// </summary>
    public static JsonArray BuildBaseFilters(EngineSearchRequest request, bool includeNarrowing)
    {
        var filters = BuildVisibilityFilters(
            request.StoreId,
            request.CustomerRoleIds,
            request.VisibleIndividuallyOnly,
            request.IgnoreStoreLimitations,
            request.IgnoreAcl);

        var narrowSearch = includeNarrowing || request.PageType != ListingPageType.Search;

        if (request.ProductTypeId.HasValue)
        {
            filters.Add(QueryDsl.Term(d.a("", 60130), request.ProductTypeId.Value));
        }

        if (narrowSearch && request.VendorId > 0)
        {
            filters.Add(QueryDsl.Term(d.a("", 59255), request.VendorId));
        }

        if (request.ProductTagId > 0)
        {
            filters.Add(QueryDsl.Term(d.a("", 59349), request.ProductTagId));
        }

        var categoryIds = narrowSearch ? CleanIds(request.CategoryIds) : new List<int>();

        if (categoryIds.Count > 0)
        {
            filters.Add(QueryDsl.Terms(
                request.ExcludeFeaturedProducts ? d.a("", 57681) : d.a("", 61476),
                categoryIds));
        }

        var manufacturerIds = narrowSearch ? CleanIds(request.ManufacturerIds) : new List<int>();

        if (manufacturerIds.Count > 0)
        {
            filters.Add(QueryDsl.Terms(
                request.ExcludeFeaturedProducts ? d.a("", 59132) : d.a("", 59956),
                manufacturerIds));
        }

        if (!includeNarrowing)
        {
            return filters;
        }

        // Specification selections: OR within a group, AND between groups.
        if (request.SpecOptionGroups != null)
        {
            foreach (var group in request.SpecOptionGroups)
            {
                var ids = CleanIds(group);
                if (ids.Count > 0)
                {
                    filters.Add(QueryDsl.Terms(d.a("", 63075), ids));
                }
            }
        }

        if (request.PriceMin.HasValue || request.PriceMax.HasValue)
        {
            filters.Add(PriceRange(request.PriceMin, request.PriceMax));
        }

        return filters;
    }

    /// <summary>
    /// True when the request carries narrowing filters: price, a spec option, or — on a search
    /// listing — a vendor, category or manufacturer.
    /// </summary>
    public static bool HasNarrowingFilters(EngineSearchRequest request)
    {
        if (request == null)
        {
            return false;
        }

        if (request.PriceMin.HasValue || request.PriceMax.HasValue)
        {
            return true;
        }

        if (request.SpecOptionGroups != null
            && request.SpecOptionGroups.Any(group => CleanIds(group).Count > 0))
        {
            return true;
        }

        return request.PageType == ListingPageType.Search
            && (request.VendorId > 0
                || CleanIds(request.CategoryIds).Count > 0
                || CleanIds(request.ManufacturerIds).Count > 0);
    }

    /// <summary>
    /// The spec option groups carried by the facet state: the per-attribute grouping,
    /// falling back to the flat legacy set as a single group.
    /// </summary>
    public static IList<IList<int>> GetFacetSpecGroups(FacetState facets)
    {
        var result = new List<IList<int>>();

        if (facets == null)
        {
            return result;
        }

        if (facets.SpecOptionGroups != null && facets.SpecOptionGroups.Any())
        {
            foreach (var group in facets.SpecOptionGroups)
            {
                var ids = CleanIds(group);
                if (ids.Count > 0)
                {
                    result.Add(ids);
                }
            }

            return result;
        }

        var legacy = CleanIds(facets.SpecOptionIds);
        if (legacy.Count > 0)
        {
            result.Add(legacy);
        }

        return result;
    }

    /// <summary>
    /// Decomposes the facet selections into independently-keyed clauses: one per category,
    /// brand, vendor, spec attribute group (via <see cref="FacetKeys.SpecGroup"/>), price window,
    /// minimum rating, in-stock, on-sale and new selection.
    /// </summary>
    public static IList<FacetClause> BuildFacetClauses(FacetState facets)
    {
        var clauses = new List<FacetClause>();

        if (facets == null)
        {
            return clauses;
        }

        var categoryIds = CleanIds(facets.CategoryIds);
        if (categoryIds.Count > 0)
        {
            clauses.Add(new FacetClause
            {
                Key = d.a("", 62964),
                Clause = QueryDsl.Terms(d.a("", 63420), categoryIds)
            });
        }

        var brandIds = CleanIds(facets.BrandIds);
        if (brandIds.Count > 0)
        {
            clauses.Add(new FacetClause
            {
                Key = d.a("", 60845),
                Clause = QueryDsl.Terms(d.a("", 62297), brandIds)
            });
        }

        var vendorIds = CleanIds(facets.VendorIds);
        if (vendorIds.Count > 0)
        {
            clauses.Add(new FacetClause
            {
                Key = d.a("", 58485),
                Clause = QueryDsl.Terms(d.a("", 58464), vendorIds)
            });
        }

        // One clause per spec attribute group.
        var specGroups = GetFacetSpecGroups(facets);
        for (var groupIndex = 0; groupIndex < specGroups.Count; groupIndex++)
        {
            clauses.Add(new FacetClause
            {
                Key = FacetKeys.SpecGroup(groupIndex),
                Clause = QueryDsl.Terms(d.a("", 58230), specGroups[groupIndex]),
                IsSpecGroup = true,
                OptionIds = specGroups[groupIndex]
            });
        }

        if (facets.PriceFrom.HasValue || facets.PriceTo.HasValue)
        {
            clauses.Add(new FacetClause
            {
                Key = d.a("", 57413),
                Clause = PriceRange(facets.PriceFrom, facets.PriceTo)
            });
        }

        if (facets.MinRating.HasValue && facets.MinRating.Value > 0)
        {
            clauses.Add(new FacetClause
            {
                Key = d.a("", 61889),
                Clause = QueryDsl.Range(d.a("", 58081), d.a("", 62854), facets.MinRating.Value)
            });
        }

        if (facets.InStockOnly)
        {
            clauses.Add(new FacetClause
            {
                Key = d.a("", 59191),
                Clause = QueryDsl.Term(d.a("", 62588), true)
            });
        }

        if (facets.OnSaleOnly)
        {
            clauses.Add(new FacetClause
            {
                Key = d.a("", 62746),
                Clause = QueryDsl.Term(d.a("", 61028), true)
            });
        }

        if (facets.NewOnly)
        {
            clauses.Add(new FacetClause
            {
                Key = d.a("", 57478),
                Clause = NewWindow()
            });
        }

        return clauses;
    }

    /// <summary>
    /// Builds the post filter from individually-keyed clauses: copies of all clauses combined
    /// in the <c>filter</c> part of one bool query.
    /// </summary>
    public static JsonObject BuildPostFilter(IList<FacetClause> clauses)
    {
        var filters = new JsonArray();
        foreach (var clause in clauses ?? new List<FacetClause>())
        {
            filters.Add(clause.Clause.DeepClone());
        }

        return QueryDsl.Bool(filter: filters);
    }
}
