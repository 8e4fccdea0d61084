namespace MelveVo.Plugin.Search.Elastic.Services.Query;

using System.Text.Json.Nodes;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using MelveVo.Plugin.Search.Elastic.Services.Sorting;

/// <summary>
/// Построитель правил сортировки поиска.
/// Пользовательская сортировка ставится первой в массиве, последним правилом всегда идет сортировка по _id.
/// </summary>
public static class SortBuilder
{
    /// <summary>
    /// Константа ASC.
    /// </summary>
    private const string AscOrder = "asc";

    /// <summary>
    /// Константа DESC.
    /// </summary>
    private const string DescOrder = "desc";

    /// <summary>
    /// Параметр sort.
    /// </summary>
    /// <param name="field">Параметр field.</param>
    /// <param name="order">Параметр order.</param>
    /// <param name="mode">Параметр mode.</param>
    /// <param name="missingLast">Товары без значения ставятся в конец.</param>
    /// <param name="path">Параметр path.</param>
    /// <param name="nestedFilter">Параметр nestedFilter.</param>
    /// <returns>Результат.</returns>
    private static JsonObject Sort(string field, string order, string? mode = null, bool missingLast = false, string? path = null, JsonObject? nestedFilter = null)
    {
        var spec = new JsonObject { ["order"] = order };
        if (!string.IsNullOrEmpty(mode))
        {
            spec["mode"] = mode;
        }

        if (nestedFilter != null)
        {
            spec["nested"] = nestedFilter;
        }

        if (missingLast)
        {
            spec["missing"] = "_last";
        }

        if (!string.IsNullOrEmpty(path))
        {
            spec["path"] = path;
        }

        return new JsonObject { [field] = spec };
    }

    /// <summary>
    /// Сортировка «в наличии» — товары в наличии первыми.
    /// </summary>
    /// <returns>Результат.</returns>
    private static JsonObject BuildInStockSort()
    {
        return Sort("product_in_stock", DescOrder, "max");
    }

    /// <summary>
    /// Параметр build score sort.
    /// </summary>
    /// <returns>Результат.</returns>
    private static JsonObject BuildScoreSort()
    {
        return new JsonObject
        {
            ["_score"] = new JsonObject
            {
                ["order"] = DescOrder,
            },
        };
    }

    /// <summary>
    /// Параметр build parent id sort.
    /// </summary>
    /// <param name="order">Параметр order.</param>
    /// <returns>Результат.</returns>
    private static JsonObject BuildParentIdSort(string order)
    {
        return Sort("_id", order);
    }

    /// <summary>
    /// Параметр build nested filtered sort.
    /// </summary>
    /// <param name="path">Параметр path.</param>
    /// <param name="idField">Параметр idField.</param>
    /// <param name="ids">Параметр ids.</param>
    /// <param name="excludeIsFeatured">Параметр excludeIsFeatured.</param>
    /// <returns>Результат.</returns>
    private static JsonObject BuildNestedFilteredSort(string path, string idField, IList<int> ids, bool excludeIsFeatured)
    {
        var idTerm = QueryDsl.Terms(IndexFields.Nested(path, idField), ids);
        JsonNode idFilter = idTerm;
        if (excludeIsFeatured)
        {
            idFilter = QueryDsl.Bool(new JsonArray { idTerm, QueryDsl.Term(IndexFields.Nested(path, "is_featured"), false) });
        }

        var nestedFilter = new JsonObject
        {
            ["path"] = path,
            ["query"] = idFilter,
        };

        return Sort(IndexFields.Nested(path, "display_order"), AscOrder, null, true, "categories", nestedFilter);
    }

    /// <summary>
    /// Параметр build nested value sort.
    /// </summary>
    /// <param name="field">Параметр field.</param>
    /// <param name="value">Параметр value.</param>
    /// <returns>Результат.</returns>
    private static JsonObject BuildNestedValueSort(string field, int value)
    {
        var path = "product_product_attributes_qty";
        var nestedFilter = new JsonObject
        {
            ["path"] = path,
            ["query"] = QueryDsl.Term(IndexFields.Nested(path, "value"), value),
        };

        return Sort(IndexFields.Nested(path, field), AscOrder, null, true, "specs", nestedFilter);
    }

    /// <summary>
    /// Приводит sortId к известному идентификатору; неизвестное значение — по умолчанию 0.
    /// </summary>
    /// <param name="sortId">Параметр sortId.</param>
    /// <returns>Результат.</returns>
    public static int NormalizeSortId(int sortId)
        => ZendatraSortIds.IsKnown(sortId) ? sortId : 0;

    /// <summary>
    /// Параметр is relevance.
    /// </summary>
    /// <param name="sortId">Параметр sortId.</param>
    /// <param name="hasKeywords">Параметр hasKeywords.</param>
    /// <returns>Результат.</returns>
    public static bool IsRelevance(int sortId, bool hasKeywords) => NormalizeSortId(sortId) == 0 && hasKeywords;

    /// <summary>
    /// Параметр build relevance.
    /// Релевантность для поиска по ключевым словам. Порядок: _score → в наличии → ID.
    /// </summary>
    /// <returns>Результат.</returns>
    public static JsonArray BuildRelevance()
    {
        return
        [
            BuildScoreSort(),
            BuildInStockSort(),
            BuildParentIdSort(AscOrder),
        ];
    }

    /// <summary>
    /// Параметр build.
    /// Построение сортировок по номеру сортировки в запросе.
    /// Номера: 0 — по умолчанию, 5/6 по имени, 10/11 по цене, 15 новизна, 100+ спец.
    /// </summary>
    /// <param name="request">Запросный контекст.</param>
    /// <param name="sortId">Номер сортировки.</param>
    /// <param name="hasKeywords">В запросе есть ключевые слова.</param>
    /// <param name="languageId">Привязка языка.</param>
    /// <returns>Результат.</returns>
    public static JsonArray Build(EngineSearchRequest request, int sortId, bool hasKeywords, int languageId)
    {
        sortId = NormalizeSortId(sortId);
        var sorts = new JsonArray();
        if (request.OutOfStockLast && !request.RawPriceSort && !IsRelevance(sortId, hasKeywords))
        {
            sorts.Add(Sort("product_in_stock", DescOrder, "max"));
        }

        var nameField = IndexFields.Lang("product_name_str", languageId);
        var useStoreStats = request.UseStoreStats && request.StoreId > 0;

        switch (sortId)
        {
            case 5:
            case 6:
                sorts.Add(Sort(nameField, sortId == 5 ? AscOrder : DescOrder, "min"));
                sorts.Add(BuildParentIdSort(AscOrder));
                break;
            case 10:
            case 11:
            {
                var dir = sortId == 10 ? AscOrder : DescOrder;
                if (request.RawPriceSort)
                {
                    sorts.Add(Sort("product_raw_price", dir, "min"));
                }
                else
                {
                    sorts.Add(Sort("product_price_customer", dir, "min", true));
                    sorts.Add(BuildInStockSort());
                }

                sorts.Add(BuildParentIdSort(AscOrder));
                break;
            }

            case 15:
                sorts.Add(Sort("product_new_start", DescOrder, "max", true));
                sorts.Add(BuildParentIdSort(DescOrder));
                break;
            case 100:
                sorts.Add(
                    useStoreStats
                        ? BuildNestedValueSort("in_stock", request.StoreId)
                        : BuildInStockSort());
                sorts.Add(Sort("product_order_count", DescOrder, "max"));
                sorts.Add(Sort("product_new_start", DescOrder, "max", true));
                sorts.Add(BuildParentIdSort(DescOrder));
                break;
            case 101:
                sorts.Add(
                    useStoreStats
                        ? BuildNestedValueSort("display_order", request.StoreId)
                        : Sort("product_spc_customer_property", DescOrder, "min", true));
                sorts.Add(Sort("product_order_count", DescOrder, "max"));
                sorts.Add(BuildInStockSort());
                sorts.Add(BuildParentIdSort(AscOrder));
                break;
            case 102:
                sorts.Add(Sort("product_order_count", DescOrder, "max"));
                sorts.Add(Sort("product_customer_property", DescOrder, "min"));
                sorts.Add(BuildInStockSort());
                sorts.Add(BuildParentIdSort(AscOrder));
                break;
            case 103:
            case 104:
            {
                var numericField = IndexFields.Lang("product_numeric_str", languageId);
                sorts.Add(Sort(numericField, sortId == 103 ? AscOrder : DescOrder, "min", true));
                sorts.Add(Sort(nameField, AscOrder, "min"));
                sorts.Add(BuildParentIdSort(AscOrder));
                break;
            }

            default:
                if (hasKeywords)
                {
                    sorts.Add(BuildScoreSort());
                    sorts.Add(BuildInStockSort());
                    sorts.Add(BuildParentIdSort(AscOrder));
                }
                else
                {
                    var categoryIds = FilterBuilder.CleanIds(request.CategoryIds);
                    var manufacturerIds = FilterBuilder.CleanIds(request.ManufacturerIds);
                    if (manufacturerIds.Count > 0 || categoryIds.Count > 0)
                    {
                        sorts.Add(manufacturerIds.Count > 0
                            ? BuildNestedFilteredSort("product_product_manufacturers", "id", manufacturerIds, request.ExcludeFeaturedProducts)
                            : BuildNestedFilteredSort("product_product_categories", "id", categoryIds, request.ExcludeFeaturedProducts));
                        sorts.Add(Sort(nameField, AscOrder, "min"));
                    }
                    else
                    {
                        sorts.Add(Sort("product_stock_order", AscOrder, "max"));
                    }

                    sorts.Add(BuildParentIdSort(AscOrder));
                }

                break;
        }

        return sorts;
    }
}
