using System.Text.Json.Nodes;

namespace MelveVo.Plugin.Search.Elastic.Services.Query;

/// <summary>
/// One facet-value selection: the key it lives under, the clause Elasticsearch applies when
/// that selection is active, and — for spec options — the option ids making it up.
/// </summary>
public class FacetClause
{
    /// <summary>Selection key.</summary>
    public string Key { get; set; }

    /// <summary>The filter clause Elasticsearch applies for this selection.</summary>
    public JsonNode Clause { get; set; }

    /// <summary>True for a specification attribute group (multiple options form one clause).</summary>
    public bool IsSpecGroup { get; set; }

    /// <summary>The option ids of a spec group (empty for non-spec clauses).</summary>
    public IList<int> OptionIds { get; set; } = new List<int>();
}
