using System.Collections.Generic;

using Nop.Data.Mapping;

using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Data;

/// <summary>
/// Keys mapping from CLR Type to table name
/// </summary>
public class BaseNameCompatibility : INameCompatibility
{
    /// <summary>
    /// Create the entity to table name mapping dictionary
    /// </summary>
    public Dictionary<Type, string> TableNames => new()
    {
        { typeof(ElasticQueueItem), ResourceStrings.Get("", 60466) },
        { typeof(ElasticDocState), ResourceStrings.Get("", 61041) },
        { typeof(ElasticProductStats), ResourceStrings.Get("", 58458) },
        { typeof(ElasticSynonym), ResourceStrings.Get("", 57387) },
        { typeof(ElasticZeroResult), ResourceStrings.Get("", 61468) },
        { typeof(ElasticGoldenQuery), ResourceStrings.Get("", 57693) },
        { typeof(ElasticState), ResourceStrings.Get("", 57571) }
    };

    public Dictionary<(Type, string), string> ColumnName => new();
}
