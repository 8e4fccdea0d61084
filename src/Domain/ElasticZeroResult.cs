/*
 * Entity that holds a query for a store and language, with a count and the UTC time of its latest
 * search.
 */
using Nop.Core;

namespace MelveVo.Plugin.Search.Elastic.Domain;

public class ElasticZeroResult : BaseEntity
{
    public string Query
    {
        get; set;
    }

    public int StoreId
    {
        get; set;
    }

    public int LanguageId
    {
        get; set;
    }

    public int Count
    {
        get; set;
    }

    public DateTime LastSearchedOnUtc
    {
        get; set;
    }
}
