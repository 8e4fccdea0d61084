/*
 * Entity that pairs a query, store and language with the expected product ids, stored as one
 * string, plus notes and a display order.
 */
using Nop.Core;

namespace MelveVo.Plugin.Search.Elastic.Domain;

public class ElasticGoldenQuery : BaseEntity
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

    public string ExpectedProductIds
    {
        get; set;
    }

    public string Notes
    {
        get; set;
    }

    public int DisplayOrder
    {
        get; set;
    }
}
