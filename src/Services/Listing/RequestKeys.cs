namespace MelveVo.Plugin.Search.Elastic.Services.Listing;

/// <summary>
/// Keys of the values the listing filter keeps in <c>HttpContext.Items</c> for one request.
/// </summary>
public static class RequestKeys
{
    /// <summary>The <see cref="Domain.ListingExecutor"/> that serves the request's listing.</summary>
    public const string ListingExecutor = "MelveVo.Elastic.ListingExecutor";
}
