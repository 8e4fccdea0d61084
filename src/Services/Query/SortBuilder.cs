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
    /// Одно правило сортировки по полю: порядок, режим, вложенный фильтр и место товаров без значения.
    /// </summary>
    /// <param name="field">Параметр field.</param>
    /// <param name="order">Параметр order.</param>
    /// <param name="mode">Параметр mode.</param>
    /// <param name="missingLast">Товары без значения ставятся в конец.</param>
    /// <param name="nestedFilter">Параметр nestedFilter.</param>
    /// <returns>Результат.</returns>
    private static JsonObject Sort(string field, string order, string? mode = null, bool missingLast = false, JsonObject? nestedFilter = null)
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

        return new JsonObject { [field] = spec };
    }

    /// <summary>
    /// Сортировка «в наличии» — товары в наличии первыми.
    /// </summary>
    /// <returns>Результат.</returns>
    private static JsonObject BuildInStockSort()
    {
        return Sort(IndexFields.InStock, DescOrder, "max");
    }

    /// <summary>
    /// Сортировка по релевантности (_score), по убыванию.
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
    /// Сортировка по ID товара — последнее правило, дающее устойчивый порядок.
    /// </summary>
    /// <param name="order">Параметр order.</param>
    /// <returns>Результат.</returns>
    private static JsonObject BuildProductIdSort(string order)
    {
        return Sort(IndexFields.ProductId, order);
    }

    /// <summary>
    /// Сортировка по позиции товара в заданных категориях или у заданных производителей (вложенные документы).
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
            idFilter = QueryDsl.Bool(new JsonArray { idTerm, QueryDsl.Term(IndexFields.Nested(path, IndexFields.NestedFeatured), false) });
        }

        var nestedFilter = new JsonObject
        {
            ["path"] = path,
            ["filter"] = idFilter,
        };

        return Sort(IndexFields.Nested(path, IndexFields.NestedPosition), AscOrder, "min", true, nestedFilter);
    }

    /// <summary>
    /// Сортировка по значению вложенной статистики заданного магазина, по убыванию.
    /// </summary>
    /// <param name="field">Параметр field.</param>
    /// <param name="value">Параметр value.</param>
    /// <returns>Результат.</returns>
    private static JsonObject BuildNestedValueSort(string field, int value)
    {
        var path = IndexFields.Stats;
        var nestedFilter = new JsonObject
        {
            ["path"] = path,
            ["filter"] = QueryDsl.Term(IndexFields.Nested(path, IndexFields.NestedStoreId), value),
        };

        return Sort(IndexFields.Nested(path, field), DescOrder, "max", true, nestedFilter);
    }

    /// <summary>
    /// Приводит sortId к известному идентификатору; неизвестное значение — по умолчанию 0.
    /// </summary>
    /// <param name="sortId">Параметр sortId.</param>
    /// <returns>Результат.</returns>
    public static int NormalizeSortId(int sortId)
        => ZendatraSortIds.IsKnown(sortId) ? sortId : ZendatraSortIds.Position;

    /// <summary>
    /// Сортировка по релевантности: номер сортировки по умолчанию при наличии ключевых слов.
    /// </summary>
    /// <param name="sortId">Параметр sortId.</param>
    /// <param name="hasKeywords">Параметр hasKeywords.</param>
    /// <returns>Результат.</returns>
    public static bool IsRelevance(int sortId, bool hasKeywords) => NormalizeSortId(sortId) == ZendatraSortIds.Position && hasKeywords;

    /// <summary>
    /// Релевантность для поиска по ключевым словам. Порядок: _score → в наличии → ID.
    /// </summary>
    /// <returns>Результат.</returns>
    public static JsonArray BuildRelevance()
    {
        return
        [
            BuildScoreSort(),
            BuildInStockSort(),
            BuildProductIdSort(AscOrder),
        ];
    }

    /// <summary>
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
            sorts.Add(Sort(IndexFields.InStock, DescOrder, "max"));
        }

        var nameField = IndexFields.Lang(IndexFields.NameSort, languageId);
        var useStoreStats = request.UseStoreStats && request.StoreId > 0;

        switch (sortId)
        {
            case ZendatraSortIds.NameAsc:
            case ZendatraSortIds.NameDesc:
                sorts.Add(Sort(nameField, sortId == ZendatraSortIds.NameAsc ? AscOrder : DescOrder, "min"));
                sorts.Add(BuildProductIdSort(AscOrder));
                break;
            case ZendatraSortIds.PriceAsc:
            case ZendatraSortIds.PriceDesc:
            {
                var order = sortId == ZendatraSortIds.PriceAsc ? AscOrder : DescOrder;
                if (request.RawPriceSort)
                {
                    sorts.Add(Sort(IndexFields.Price, order, "min"));
                }
                else
                {
                    sorts.Add(Sort(IndexFields.PriceSort, order, "min", true));
                    sorts.Add(BuildInStockSort());
                }

                sorts.Add(BuildProductIdSort(AscOrder));
                break;
            }

            case ZendatraSortIds.Newest:
                sorts.Add(Sort(IndexFields.NewestOn, DescOrder, "max", true));
                sorts.Add(BuildProductIdSort(DescOrder));
                break;
            case ZendatraSortIds.BestSellers:
                sorts.Add(
                    useStoreStats
                        ? BuildNestedValueSort(IndexFields.NestedBestSeller, request.StoreId)
                        : BuildInStockSort());
                sorts.Add(Sort(IndexFields.Popularity, DescOrder, "max"));
                sorts.Add(Sort(IndexFields.NewestOn, DescOrder, "max", true));
                sorts.Add(BuildProductIdSort(DescOrder));
                break;
            case ZendatraSortIds.TopRated:
                sorts.Add(
                    useStoreStats
                        ? BuildNestedValueSort(IndexFields.NestedRatingBayes, request.StoreId)
                        : Sort(IndexFields.RatingBayes, DescOrder, "max", true));
                sorts.Add(Sort(IndexFields.Popularity, DescOrder, "max"));
                sorts.Add(BuildInStockSort());
                sorts.Add(BuildProductIdSort(AscOrder));
                break;
            case ZendatraSortIds.MostRated:
                sorts.Add(Sort(IndexFields.RatingCount, DescOrder, "max"));
                sorts.Add(Sort(IndexFields.RatingAvg, DescOrder, "max"));
                sorts.Add(BuildInStockSort());
                sorts.Add(BuildProductIdSort(AscOrder));
                break;
            case ZendatraSortIds.BrandAsc:
            case ZendatraSortIds.BrandDesc:
            {
                var brandField = IndexFields.Lang(IndexFields.BrandSort, languageId);
                sorts.Add(Sort(brandField, sortId == ZendatraSortIds.BrandAsc ? AscOrder : DescOrder, "min", true));
                sorts.Add(Sort(nameField, AscOrder, "min"));
                sorts.Add(BuildProductIdSort(AscOrder));
                break;
            }

            default:
                if (hasKeywords)
                {
                    sorts.Add(BuildScoreSort());
                    sorts.Add(BuildInStockSort());
                    sorts.Add(BuildProductIdSort(AscOrder));
                }
                else
                {
                    var categoryIds = FilterBuilder.CleanIds(request.CategoryIds);
                    var manufacturerIds = FilterBuilder.CleanIds(request.ManufacturerIds);
                    if (manufacturerIds.Count > 0 || categoryIds.Count > 0)
                    {
                        sorts.Add(manufacturerIds.Count > 0
                            ? BuildNestedFilteredSort(IndexFields.ManufacturerPositions, IndexFields.NestedManufacturerId, manufacturerIds, request.ExcludeFeaturedProducts)
                            : BuildNestedFilteredSort(IndexFields.CategoryPositions, IndexFields.NestedCategoryId, categoryIds, request.ExcludeFeaturedProducts));
                        sorts.Add(Sort(nameField, AscOrder, "min"));
                    }
                    else
                    {
                        sorts.Add(Sort(IndexFields.DisplayOrder, AscOrder, "min"));
                    }

                    sorts.Add(BuildProductIdSort(AscOrder));
                }

                break;
        }

        return sorts;
    }
}
