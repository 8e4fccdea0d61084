/*
 * Entity that holds a document hash and a UTC timestamp for each product.
 */
using Nop.Core;

namespace MelveVo.Plugin.Search.Elastic.Domain;

public class ElasticDocState : BaseEntity
{
    public int ProductId
    {
        get; set;
    }

    public string DocHash
    {
        get; set;
    }

    public DateTime IndexedOnUtc
    {
        get; set;
    }
}
