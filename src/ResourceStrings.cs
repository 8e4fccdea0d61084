namespace MelveVo.Plugin.Search.Elastic;

/// <summary>
/// Stand-in for the plug-in's hidden resource-string holder, which the first commit lacks.
/// It decodes nothing: it returns the text it is given, whatever the number.
/// </summary>
internal static class ResourceStrings
{
    public static string Get(string text, int id) => text;
}
