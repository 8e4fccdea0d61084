/*
 * Entity that stores a string value under a unique string key, with an update timestamp.
 */
using Nop.Core;

namespace MelveVo.Plugin.Search.Elastic.Domain;

public class ElasticState : BaseEntity
{
    public string Key
    {
        get; set;
    }
    public string Value
    {
        get; set;
    }

    public DateTime UpdatedOnUtc
    {
        get; set;
    }
}
