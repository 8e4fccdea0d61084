/*
 * Plain data types for the index lifecycle. IndexMeta carries the mapping, version, site and
 * language details for an index. IndexCreateResult reports whether a create call produced a name,
 * and IndexStatus collects what was found about the engine, the alias and the serving index.
 */
using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Search.Elastic.Services.Index
{
public class IndexMeta
{
    public int MappingVersion { get; set; }

    public string PluginVersion { get; set; }

    public string SiteUrl { get; set; }

    public int DefaultLanguageId { get; set; }

    public int MaxResultWindow { get; set; } = ElasticDefaults.DefaultMaxResultWindow;

    public string UnitTokens { get; set; }

    public IList<int> LanguageIds { get; set; } = new List<int>();

    public DateTime CreatedOnUtc { get; set; }
}

public class IndexCreateResult
{
    public string IndexName { get; set; }

    public string Error { get; set; } = string.Empty;

    /// <summary>
    /// Success depends only on IndexName, so Created with a null or empty name still reports
    /// failure, and Failed never sets a name.
    /// </summary>
    public bool Success => !string.IsNullOrEmpty(IndexName);

    public static IndexCreateResult Created(string indexName)
    {
        return new IndexCreateResult { IndexName = indexName };
    }

    public static IndexCreateResult Failed(string error = null)
    {
        return new IndexCreateResult { Error = error ?? string.Empty };
    }
}

public class IndexStatus
{
    public bool EngineReachable { get; set; }

    public string EngineDescription { get; set; }

    public string AliasName { get; set; }

    public bool AliasExists { get; set; }

    public string ServingIndex { get; set; }

    public string PreviousIndex { get; set; }

    public long DocumentCount { get; set; }

    public IndexMeta Meta { get; set; }

    public bool MappingVersionMatches { get; set; }

    public bool SiteMatches { get; set; }

    /// <summary>
    /// Serving needs the alias plus a matching mapping version and site; reachability and document
    /// count are not part of the test.
    /// </summary>
    public bool IsServing => AliasExists && MappingVersionMatches && SiteMatches;

    public IList<string> Messages { get; set; } = new List<string>();
}
}
