namespace MelveVo.Plugin.Search.Elastic.Services.Query;

using MelveVo.Plugin.Search.Elastic.Services.Listing;

/// <summary>
/// Результат разбора ответа Elasticsearch на один поисковый запрос.
/// </summary>
public class ParsedSearchResponse
{
    /// <summary>
    /// Gets or sets a value indicating whether success.
    /// Корректный ли ответ с сервера. Успешный ли ответ.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Gets or sets the error.
    /// Ошибка.
    /// </summary>
    public string? Error { get; set; }

    /// <summary>
    /// Gets or sets the total.
    /// Общее число найденных товаров.
    /// </summary>
    public long Total { get; set; }

    /// <summary>
    /// Gets or sets the took ms.
    /// Время поиска
    /// </summary>
    public long TookMs { get; set; }

    /// <summary>Gets or sets the base count.</summary>
    public long? BaseCount { get; set; }

    /// <summary>Gets or sets the facets.</summary>
    public FacetResult? Facets { get; set; }

    /// <summary>
    /// Gets or sets the base min price.
    /// </summary>
    public decimal? BaseMinPrice { get; set; }

    /// <summary>
    /// Gets or sets the base max price.
    /// </summary>
    public decimal? BaseMaxPrice { get; set; }

    /// <summary>
    /// Gets or sets the product ids.
    /// Список ID товаров.
    /// </summary>
    public IList<int> ProductIds { get; set; } = [];

    /// <summary>
    /// Gets or sets the suggestion.
    /// Предложенный вариант запроса из ответа Elasticsearch.
    /// </summary>
    public string? Suggestion { get; set; }
}
