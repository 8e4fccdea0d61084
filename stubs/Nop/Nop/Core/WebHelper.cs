// Stand-in for nopCommerce: written from how the plug-in calls it.
using Microsoft.AspNetCore.Http;

namespace Nop.Core;

/// <summary>Reads the store's address from the current request; outside a request it is the site root "/".</summary>
public class WebHelper : IWebHelper
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public WebHelper(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public string GetStoreLocation(bool? useSsl = null)
    {
        var request = _httpContextAccessor.HttpContext?.Request;
        return request == null ? "/" : $"{request.Scheme}://{request.Host}{request.PathBase}/";
    }
}
