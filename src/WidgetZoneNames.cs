namespace MelveVo.Plugin.Search.Elastic;

/// <summary>
/// The storefront widget zones the plug-in renders in.
/// </summary>
public static class WidgetZoneNames
{
    /// <summary>Above the results of the search page: the relaxed-match notice and the "did you mean" link.</summary>
    public const string Search = ElasticDefaults.SearchNoticeWidgetZone;

    /// <summary>The search box, where the store passes its <c>SearchBoxModel</c>: SKU and price in the suggestions.</summary>
    public const string SearchBox = ElasticDefaults.SearchBoxWidgetZone;
}
