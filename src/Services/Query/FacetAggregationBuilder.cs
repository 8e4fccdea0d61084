using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Search.Elastic.Services.Listing;

namespace MelveVo.Plugin.Search.Elastic.Services.Query;

/// <summary>
/// Builds the Elasticsearch facet aggregations for one search request: the (possibly
/// simulated) facet counts the storefront sidebar/header renders from.
///
/// An axis with an active filter of its own gets its own filter wrapper, which applies every
/// other active facet clause. All the remaining axes share the single <see cref="SharedWrapper"/>,
/// which applies every active facet clause.
/// </summary>
public static class FacetAggregationBuilder
{
    /// <summary>Name prefix of the denominator wrappers.</summary>
    public const string WrapperPrefix = "w_";

    /// <summary>Wrapper shared by the axes without an active filter of their own.</summary>
    public const string SharedWrapper = "w_shared";

    /// <summary>Match-set total, added only while facet clauses are active.</summary>
    public const string BaseCountAggregation = "zendatra_base";

    /// <summary>Price stats over every match-set product.</summary>
    public const string BasePriceAggregation = "zendatra_price_all";

    /// <summary>Bucket ceiling for the spec-option terms aggregation when no option list narrows it.</summary>
    private const int DistinctTermsSize = 500;

    /// <summary>Default bucket cap for the category, brand and vendor terms aggregations.</summary>
    private const int DefaultMaxFacetValues = 30;

    /// <summary>The ratings the rating facet offers, highest first.</summary>
    private static readonly int[] RatingLevels = [4, 3, 2, 1];

    /// <summary>
    /// Builds the full aggregations object: per-dimension faceted counts (each filtered axis counted
    /// under the match set narrowed by every other active facet, i.e. simulated), price stats over
    /// the whole match set and, while facet clauses are active, the match-set total.
    /// </summary>
    /// <param name="request">The search request (candidate category ids).</param>
    /// <param name="clauses">The parsed, cleaned facet clauses (see <see cref="FilterBuilder.BuildFacetClauses"/>).</param>
    /// <param name="specGroupOptions">
    /// The option ids of each selected spec group, in selection order, or <c>null</c> when the
    /// caller computed none (then all spec groups share one wrapper).
    /// </param>
    /// <param name="maxFacetValues">Bucket cap for the category, brand and vendor terms aggregations; 0 or less uses the default.</param>
    public static JsonObject Build(EngineSearchRequest request, IList<FacetClause> clauses, IList<IList<int>> specGroupOptions, int maxFacetValues)
    {
        clauses ??= [];
        var valueSize = maxFacetValues > 0 ? maxFacetValues : DefaultMaxFacetValues;

        var aggregations = new JsonObject();
        var sharedFacetAggregations = new JsonObject();

        AddFacetAxis(aggregations, sharedFacetAggregations, clauses, "categories", BuildCurrentCategoriesAggregation(request, valueSize));
        AddFacetAxis(aggregations, sharedFacetAggregations, clauses, "brands", BuildTermsAggregation("brand_id", valueSize, withUnassignedId: false));
        AddFacetAxis(aggregations, sharedFacetAggregations, clauses, "vendors", BuildTermsAggregation("vendor_id", valueSize, withUnassignedId: true));
        AddSpecGroupAxes(aggregations, sharedFacetAggregations, clauses, specGroupOptions);
        AddFacetAxis(aggregations, sharedFacetAggregations, clauses, "price", BuildStatsAggregation("price"));
        AddFacetAxis(aggregations, sharedFacetAggregations, clauses, "rating", BuildRatingLevelsAggregation());
        AddFacetAxis(aggregations, sharedFacetAggregations, clauses, "in-stock", BuildFilterAggregation(QueryDsl.Term("in_stock", true)));
        AddFacetAxis(aggregations, sharedFacetAggregations, clauses, "on-sale", BuildFilterAggregation(QueryDsl.Term("on_sale", true)));
        AddFacetAxis(aggregations, sharedFacetAggregations, clauses, "new", BuildFilterAggregation(FilterBuilder.NewWindow()));

        if (sharedFacetAggregations.Count > 0)
            aggregations[SharedWrapper] = AggregationWrapper(clauses, sharedFacetAggregations);

        aggregations[BasePriceAggregation] = BuildStatsAggregation("price");

        if (clauses.Count > 0)
        {
            aggregations[BaseCountAggregation] = BuildFilterAggregation(QueryDsl.MatchAll());
        }

        return aggregations;
    }

    /// <summary>Parses the facet aggregations of a search response into a facet result.</summary>
    public static FacetResult Parse(JsonElement aggregations)
    {
        var result = new FacetResult();

        if (aggregations.ValueKind != JsonValueKind.Object)
            return result;

        var specOptionIds = new HashSet<int>();

        foreach (var aggregation in aggregations.EnumerateObject())
        {
            if (!aggregation.Name.StartsWith(WrapperPrefix, StringComparison.Ordinal))
                continue;

            // Each wrapper holds its aggregations plus its shared doc_count; read the aggregation children.
            if (aggregation.Value.ValueKind != JsonValueKind.Object)
                continue;

            foreach (var child in aggregation.Value.EnumerateObject())
            {
                if (child.Value.ValueKind != JsonValueKind.Object)
                    continue;

                switch (child.Name)
                {
                    case "categories":
                        result.Categories = ReadFacetTerms(child.Value);
                        break;

                    case "brands":
                        result.Brands = ReadFacetTerms(child.Value).Where(value => value.Id > 0).ToList();
                        break;

                    case "vendors":
                        result.Vendors = ReadFacetTerms(child.Value).Where(value => value.Id >= 0).ToList();
                        break;

                    case "specs":
                        // Distinct across the spec-group wrappers: the first count read for an option wins.
                        foreach (var value in ReadFacetTerms(child.Value))
                            if (specOptionIds.Add(value.Id))
                                result.SpecOptions.Add(value);
                        break;

                    case "price":
                        ReadStats(child.Value, out var min, out var max);
                        result.MinPrice = min;
                        result.MaxPrice = max;
                        break;

                    case "rating":
                        result.RatingAtLeast = ReadFacetTerms(child.Value);
                        break;

                    case "in-stock":
                        result.InStockCount = ReadDocCount(child.Value);
                        break;

                    case "on-sale":
                        result.OnSaleCount = ReadDocCount(child.Value);
                        break;

                    case "new":
                        result.NewCount = ReadDocCount(child.Value);
                        break;
                }
            }
        }

        return result;
    }

    private static void AddFacetAxis(JsonObject topLevel, JsonObject wrapperAggregations, IList<FacetClause> clauses, string key, JsonObject axisAggregation)
    {
        // Drop the axis's own filter from its wrapper (when it has one): the wrapper counts the
        // match set AND every other active facet, so dropping the axis's own clause gives the
        // "filtered count without itself" simulated count.
        if (clauses.Any(clause => clause.Key == key))
        {
            topLevel[WrapperPrefix + key] = AggregationWrapper(
                clauses.Where(clause => clause.Key != key),
                new JsonObject { [key] = axisAggregation });

            return;
        }

        wrapperAggregations[key] = axisAggregation;
    }

    private static void AddSpecGroupAxes(JsonObject topLevel, JsonObject wrapperAggregations, IList<FacetClause> clauses, IList<IList<int>> specGroupOptions)
    {
        var groups = clauses.Where(clause => clause.IsSpecGroup).ToList();

        if (groups.Count == 0)
        {
            wrapperAggregations["specs"] = SpecOptionsCountAggregation(null, null);
            return;
        }

        // With the caller's per-group option sets, each group gets its own wrapper that drops only
        // its own clause and counts only its own options; the shared wrapper counts every other option.
        if (specGroupOptions != null && specGroupOptions.Count == groups.Count && specGroupOptions.All(options => options is { Count: > 0 }))
        {
            var allOptionIds = new HashSet<int>();

            for (var i = 0; i < groups.Count; i++)
            {
                var key = groups[i].Key;
                var ownOptionIds = specGroupOptions[i].Distinct().ToList();

                allOptionIds.UnionWith(ownOptionIds);

                topLevel[WrapperPrefix + key] = AggregationWrapper(
                    clauses.Where(clause => clause.Key != key),
                    new JsonObject { ["specs"] = SpecOptionsCountAggregation(ownOptionIds, null) });
            }

            wrapperAggregations["specs"] = SpecOptionsCountAggregation(null, allOptionIds.ToList());
            return;
        }

        // Otherwise (callers that computed no option sets) all spec facets share one wrapper.
        topLevel[WrapperPrefix + "specs"] = AggregationWrapper(
            clauses.Where(clause => !clause.IsSpecGroup),
            new JsonObject { ["specs"] = SpecOptionsCountAggregation(null, null) });
    }

    private static JsonObject SpecOptionsCountAggregation(IList<int> optionIds, IList<int> excludedOptionIds)
    {
        var terms = new JsonObject
        {
            ["field"] = "spec_option_ids",
            ["size"] = optionIds != null ? Math.Max(1, optionIds.Count) : DistinctTermsSize
        };

        if (optionIds != null)
            terms["include"] = QueryDsl.IntArray(optionIds);

        if (excludedOptionIds is { Count: > 0 })
            terms["exclude"] = QueryDsl.IntArray(excludedOptionIds);

        return new JsonObject { ["terms"] = terms };
    }

    private static JsonObject BuildCurrentCategoriesAggregation(EngineSearchRequest request, int valueSize)
    {
        var candidateIds = FilterBuilder.CleanIds(request.FacetCategoryCandidates);

        if (candidateIds.Count == 0)
            return BuildTermsAggregation("category_ids", valueSize, withUnassignedId: false);

        return new JsonObject
        {
            ["terms"] = new JsonObject
            {
                ["field"] = "category_ids",
                ["include"] = QueryDsl.IntArray(candidateIds),
                ["size"] = candidateIds.Count
            }
        };
    }

    private static JsonObject BuildRatingLevelsAggregation()
    {
        var ranges = new JsonArray();

        foreach (var rating in RatingLevels)
        {
            ranges.Add(new JsonObject
            {
                ["key"] = rating.ToString(CultureInfo.InvariantCulture),
                ["from"] = rating
            });
        }

        return new JsonObject
        {
            ["range"] = new JsonObject
            {
                ["field"] = "rating_bucket",
                ["ranges"] = ranges
            }
        };
    }

    private static JsonObject BuildTermsAggregation(string field, int size, bool withUnassignedId = false)
    {
        var terms = new JsonObject
        {
            ["field"] = field,
            ["size"] = Math.Max(1, size)
        };

        if (withUnassignedId)
            terms["missing"] = 0;

        return new JsonObject { ["terms"] = terms };
    }

    private static JsonObject BuildStatsAggregation(string field)
    {
        return new JsonObject
        {
            ["stats"] = new JsonObject { ["field"] = field }
        };
    }

    /// <summary>Filter aggregation counting the products that match the given filter.</summary>
    private static JsonObject BuildFilterAggregation(JsonNode filter)
    {
        return new JsonObject
        {
            ["filter"] = filter
        };
    }

    private static JsonObject AggregationWrapper(IEnumerable<FacetClause> clauses, JsonObject facetAggregations)
    {
        var filters = new JsonArray();

        foreach (var clause in clauses)
            filters.Add(clause.Clause.DeepClone());

        var query = filters.Count == 0 ? QueryDsl.MatchAll() : QueryDsl.Bool(filters, null, null, null, 0);

        return new JsonObject
        {
            ["filter"] = query,
            ["aggregations"] = facetAggregations
        };
    }

    private static bool TryReadInt32(JsonElement element, out int value)
    {
        value = 0;

        switch (element.ValueKind)
        {
            case JsonValueKind.Number:
                if (element.TryGetInt32(out value))
                    return true;

                // Decimal-rendered keys are truncated.
                if (element.TryGetDouble(out var asDouble) && asDouble is >= int.MinValue and <= int.MaxValue)
                {
                    value = (int)asDouble;
                    return true;
                }

                return false;

            case JsonValueKind.String:
                return int.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

            default:
                return false;
        }
    }

    private static IList<FacetValue> ReadFacetTerms(JsonElement element)
    {
        var values = new List<FacetValue>();

        if (!element.TryGetProperty("buckets", out var buckets) || buckets.ValueKind != JsonValueKind.Array)
            return values;

        foreach (var bucket in buckets.EnumerateArray())
        {
            if (bucket.ValueKind != JsonValueKind.Object)
                continue;

            if (!bucket.TryGetProperty("key", out var key) || !TryReadInt32(key, out var id))
                continue;

            values.Add(new FacetValue
            {
                Id = id,
                Count = ReadDocCount(bucket)
            });
        }

        return values;
    }

    /// <summary>Reads a bucket's <c>doc_count</c>; Elasticsearch <c>long</c> values clamp to Int32.</summary>
    public static int ReadDocCount(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty("doc_count", out var docCount) || docCount.ValueKind != JsonValueKind.Number)
            return 0;

        if (!docCount.TryGetInt64(out var value))
            return 0;

        return value > int.MaxValue ? int.MaxValue : (int)Math.Max(0L, value);
    }

    public static void ReadStats(JsonElement element, out decimal? min, out decimal? max)
    {
        min = null;
        max = null;

        if (element.ValueKind != JsonValueKind.Object)
            return;

        if (element.TryGetProperty("min", out var minElement))
            min = ReadDecimal(minElement);

        if (element.TryGetProperty("max", out var maxElement))
            max = ReadDecimal(maxElement);
    }

    public static decimal? ReadDecimal(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Number)
            return null;

        if (element.TryGetDecimal(out var asDecimal))
            return asDecimal;

        if (element.TryGetDouble(out var asDouble) && !double.IsNaN(asDouble) && !double.IsInfinity(asDouble) && Math.Abs(asDouble) < (double)decimal.MaxValue)
            return (decimal)asDouble;

        return null;
    }
}
