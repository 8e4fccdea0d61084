// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core;

public static class MimeTypes
{
    public const string ApplicationJson = "application/json";
    public const string ApplicationJsonUtf8 = "application/json; charset=utf-8";
}
