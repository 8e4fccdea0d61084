namespace MelveVo.Plugin.Search.Elastic;

/// <summary>
/// Stand-in for the plug-in's hidden-string table, which the first commit calls but does not ship.
/// It decodes nothing: it returns the text it is given.
/// </summary>
internal static class d
{
    public static string a(string text, int index) => text;
}
