using MelveVo.Plugin.Search.Elastic.Services.Index;

namespace MelveVo.Plugin.Search.Elastic.Services.Query;

/// <summary>
/// Index fields the direct code search matches.
/// </summary>
public static class SearchFieldNames
{
    public const string Code = IndexFields.Codes;

    public const string Gtin = IndexFields.Gtin;
}
