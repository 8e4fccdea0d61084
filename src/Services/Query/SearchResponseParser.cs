/*
 * Turns raw Elasticsearch response text into ParsedSearchResponse objects, either for a single
 * search (ParseSearch) or for a multi-search batch (ParseMultiSearch). Both entry points parse the
 * JSON once and then hand each response object to ParseOneResponse. ParseOneResponse reads took,
 * hits.total, the numeric _id values, the base aggregations, the facets and the phrase suggestion.
 * Error bodies go through DescribeError, which joins type, reason and the first distinct nested
 * causes into one line of at most 1000 characters. Malformed input never throws JsonException out
 * of these methods: it becomes an error result or an empty list.
 */
namespace MelveVo.Plugin.Search.Elastic.Services.Query;

using System.Globalization;
using System.Text.Json;
using MelveVo.Plugin.Search.Elastic.Services.Listing;

/// <summary>
/// Разбор ответов Elasticsearch: один документ (search) или несколько (msearch).
/// </summary>
public static class SearchResponseParser
{
    /// <summary>
    /// Предельная длина сообщения об ошибке.
    /// </summary>
    private const int ErrorMessageMaxLength = 1000;

    /// <summary>
    /// Создает неуспешный результат с текстом ошибки.
    /// </summary>
    /// <param name="message">Параметр message.</param>
    /// <returns>Результат.</returns>
    private static ParsedSearchResponse CreateError(string message) =>
        new()
        {
            Success = false,
            Error = message,
        };

    /// <summary>
    /// Ограничивает длину текста ошибки, чтобы не разворачивать лишние детали ответа.
    /// </summary>
    /// <param name="text">Параметр text.</param>
    /// <param name="maxChars">Параметр maxChars.</param>
    /// <returns>Результат.</returns>
    private static string? Truncate(string? text, int maxChars)
    {
        // Texts longer than the limit are cut and get an ellipsis appended, so the result is one
        // character longer than maxChars. For example, with 1000 a 1500-character text becomes
        // 1001 characters, while null or empty text is returned unchanged.
        return string.IsNullOrEmpty(text) || text.Length <= maxChars
            ? text
            : text[..maxChars] + "…";
    }

    /// <summary>
    /// Читает счетчик: число или объект со свойством value.
    /// </summary>
    /// <param name="element">Параметр element.</param>
    /// <returns>Результат.</returns>
    private static long ParseDocCount(in JsonElement element)
    {
        // Handles both shapes of a count: a plain number such as "total": 42, and an object such
        // as {"value": 42}.
        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var direct))
        {
            return direct;
        }

        if (element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty("value", out var value) &&
            value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt64(out var scalar))
        {
            return scalar;
        }

        // Any other shape, including a fractional number or a value outside the long range, counts
        // as zero rather than raising an error.
        return 0L;
    }

    /// <summary>
    /// Первый непустой вариант фразовой подсказки.
    /// </summary>
    /// <param name="suggest">Параметр suggest.</param>
    /// <returns>Результат.</returns>
    private static string? ParseSuggest(in JsonElement suggest)
    {
        // Only the entry under RelevanceBuilder.SuggestionName is read, so other suggesters
        // present in the response are ignored.
        if (suggest.ValueKind != JsonValueKind.Object ||
            !suggest.TryGetProperty(RelevanceBuilder.SuggestionName, out var entries) ||
            entries.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // Entries and options are scanned in response order, and the first option whose text is
        // not blank wins; blank or non-string texts are skipped.
        foreach (var entry in entries.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object ||
                !entry.TryGetProperty("options", out var options) ||
                options.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var option in options.EnumerateArray())
            {
                var text = StringValueOf(option, "text");
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text.Trim();
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Строковое значение свойства объекта или null.
    /// </summary>
    /// <param name="element">Параметр element.</param>
    /// <param name="name">Параметр name.</param>
    /// <returns>Результат.</returns>
    private static string? StringValueOf(in JsonElement element, string name)
    {
        // Returns null for a missing property, a non-object element or a non-string value, so
        // callers only need a single null check.
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    /// <summary>
    /// Разбор одного ответа поиска: total, ID товаров, агрегации и подсказка.
    /// </summary>
    /// <param name="response">Параметр response.</param>
    /// <param name="parseFacets">Параметр parseFacets.</param>
    /// <returns>Результат.</returns>
    private static ParsedSearchResponse ParseOneResponse(in JsonElement response, bool parseFacets)
    {
        if (response.ValueKind != JsonValueKind.Object)
        {
            return CreateError("Ответ search пустой или имеет неверный формат.");
        }

        // The presence of an error property makes the whole item a failure, even if hits are also
        // present; inside msearch this is how a single failed query in the batch is reported.
        if (response.TryGetProperty("error", out var errorElement))
        {
            return CreateError(DescribeError(errorElement));
        }

        var parsed = new ParsedSearchResponse
        {
            Success = true,
        };
        // TookMs stays 0 when took is absent or not an integer.
        if (response.TryGetProperty("took", out var tookElement) &&
            tookElement.ValueKind == JsonValueKind.Number &&
            tookElement.TryGetInt64(out var took))
        {
            parsed.TookMs = took;
        }

        if (response.TryGetProperty("hits", out var hitsElement) && hitsElement.ValueKind == JsonValueKind.Object)
        {
            if (hitsElement.TryGetProperty("total", out var totalElement))
            {
                parsed.Total = ParseDocCount(totalElement);
            }

            if (hitsElement.TryGetProperty("hits", out var hitItems) && hitItems.ValueKind == JsonValueKind.Array)
            {
                // Ids that are missing or not parseable as int are skipped, so ProductIds can be
                // shorter than the hits array, though it keeps the hit order.
                foreach (var hit in hitItems.EnumerateArray())
                {
                    var rawId = StringValueOf(hit, "_id");
                    if (int.TryParse(rawId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                    {
                        parsed.ProductIds.Add(id);
                    }
                }
            }
        }

        if (response.TryGetProperty("aggregations", out var aggregations) &&
            aggregations.ValueKind == JsonValueKind.Object)
        {
            // The base count and base price aggregations are read whether or not facets were
            // requested.
            if (aggregations.TryGetProperty(FacetAggregationBuilder.BaseCountAggregation, out var baseCount))
            {
                parsed.BaseCount = FacetAggregationBuilder.ReadDocCount(baseCount);
            }

            if (aggregations.TryGetProperty(FacetAggregationBuilder.BasePriceAggregation, out var basePrice))
            {
                FacetAggregationBuilder.ReadStats(basePrice, out var minPrice, out var maxPrice);
                parsed.BaseMinPrice = minPrice;
                parsed.BaseMaxPrice = maxPrice;
            }

            if (parseFacets)
            {
                parsed.Facets = FacetAggregationBuilder.Parse(aggregations);
            }
        }

        // A caller that asked for facets always gets a non-null FacetResult, empty when the
        // response had no aggregations.
        if (parseFacets && parsed.Facets == null)
        {
            parsed.Facets = new FacetResult();
        }

        if (response.TryGetProperty("suggest", out var suggestElement))
        {
            parsed.Suggestion = ParseSuggest(suggestElement);
        }

        return parsed;
    }

    /// <summary>
    /// Текст ошибки Elasticsearch: тип, причина, первопричина и вложенная причина.
    /// </summary>
    /// <param name="error">Параметр error.</param>
    /// <returns>Результат.</returns>
    public static string DescribeError(JsonElement error)
    {
        // An error given as a bare string is only truncated; an empty string falls back to the
        // generic message.
        if (error.ValueKind == JsonValueKind.String)
        {
            return Truncate(error.GetString(), ErrorMessageMaxLength) ?? "Ошибка поиска.";
        }

        if (error.ValueKind != JsonValueKind.Object)
        {
            return "Ошибка поиска.";
        }

        var builder = new System.Text.StringBuilder();
        var type = StringValueOf(error, "type");
        var reason = StringValueOf(error, "reason");

        if (!string.IsNullOrEmpty(type))
        {
            builder.Append(type);
        }

        if (!string.IsNullOrEmpty(reason))
        {
            builder.Append(builder.Length > 0 ? ": " : string.Empty).Append(reason);
        }

        // Only the first root_cause element is examined, and both branches break. It is appended
        // only when its reason is non-empty and differs from the top-level reason, to avoid
        // repeating the same text.
        if (error.TryGetProperty("root_cause", out var rootCause) && rootCause.ValueKind == JsonValueKind.Array)
        {
            foreach (var cause in rootCause.EnumerateArray())
            {
                var causeReason = StringValueOf(cause, "reason");
                // For example, with type "search_phase_execution_exception", reason "all shards
                // failed" and a first root cause "No mapping found", the result is
                // "search_phase_execution_exception: all shards failed (root cause: No mapping
                // found)".
                if (string.IsNullOrEmpty(causeReason) || string.Equals(causeReason, reason, StringComparison.Ordinal))
                {
                    break;
                }

                builder.Append(" (root cause: ").Append(causeReason).Append(')');
                break;
            }
        }

        // Only the top-level caused_by reason is used; deeper caused_by chains are not followed.
        if (error.TryGetProperty("caused_by", out var causedBy))
        {
            var causedReason = StringValueOf(causedBy, "reason");
            if (!string.IsNullOrEmpty(causedReason) && !string.Equals(causedReason, reason, StringComparison.Ordinal))
            {
                builder.Append(" → caused by: ").Append(causedReason);
            }
        }

        // An error object yielding no type, reason or cause text produces the generic message
        // instead of an empty string.
        return builder.Length > 0 ? Truncate(builder.ToString(), ErrorMessageMaxLength) ?? "Ошибка поиска." : "Ошибка поиска.";
    }

    /// <summary>
    /// Текст ошибки из тела ответа (поиск, backfill).
    /// </summary>
    /// <param name="json">Параметр json.</param>
    /// <returns>Результат.</returns>
    public static string? ParseError(string json)
    {
        // Returns null only for blank input. Otherwise the caller always gets some text: either
        // the described error or the trimmed body.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var error))
            {
                return DescribeError(error);
            }
        }
        catch (JsonException)
        {
        }

        // Reached for non-JSON bodies and for JSON without a top-level error property; the raw
        // body is trimmed and cut to 300 characters.
        return Truncate(json.Trim(), 300);
    }

    /// <summary>
    /// Разбор JSON-ответа Elasticsearch для одного поиска.
    /// </summary>
    /// <param name="json">Параметр json.</param>
    /// <param name="parseFacets">Параметр parseFacets.</param>
    /// <returns>Результат.</returns>
    public static ParsedSearchResponse ParseSearch(string json, bool parseFacets)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return CreateError("Пустой ответ от Elasticsearch.");
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            // The document is disposed when this method returns, which is safe because
            // ParseOneResponse copies everything it needs into the result first.
            return ParseOneResponse(document.RootElement, parseFacets);
        }
        catch (JsonException exception)
        {
            return CreateError("Неверный формат JSON от Elasticsearch: " + exception.Message);
        }
    }

    /// <summary>
    /// Разбор ответа msearch: по одному элементу responses на каждый запрос в батче.
    /// </summary>
    /// <param name="json">Параметр json.</param>
    /// <param name="parseFacets">Параметр parseFacets.</param>
    /// <returns>Результат.</returns>
    public static IList<ParsedSearchResponse> ParseMultiSearch(string json, IList<bool> parseFacets)
    {
        // Blank input, a missing responses array and malformed JSON all yield an empty list, so
        // callers cannot rely on the list length matching the batch size.
        var parsedList = new List<ParsedSearchResponse>();
        if (string.IsNullOrWhiteSpace(json))
        {
            return parsedList;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("responses", out var responses) ||
                responses.ValueKind != JsonValueKind.Array)
            {
                return parsedList;
            }

            var i = 0;
            // Every responses element produces exactly one result, including failed ones, so
            // result indexes line up with the request order of the batch.
            foreach (var response in responses.EnumerateArray())
            {
                // parseFacets may be null or shorter than the batch; positions without a flag
                // default to no facets.
                var withFacets = parseFacets != null && i < parseFacets.Count && parseFacets[i];
                parsedList.Add(ParseOneResponse(response, withFacets));
                i++;
            }
        }
        catch (JsonException)
        {
            // A parse failure discards any partly filled results, so a broken body is never
            // returned as a partial batch.
            parsedList.Clear();
        }

        return parsedList;
    }
}
