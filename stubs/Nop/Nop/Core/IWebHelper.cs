// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core;

public interface IWebHelper
{
    /// <summary>The store's address with a trailing slash, such as "http://127.0.0.1:5000/".</summary>
    string GetStoreLocation(bool? useSsl = null);
}
