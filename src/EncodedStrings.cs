/*
 * Stand-in for the plug-in's hidden-string decoder (EncodedStrings.Decode). The real decoder
 * reveals the plug-in's own hidden texts; this stand-in decodes nothing and returns the text it is given.
 */
namespace MelveVo.Plugin.Search.Elastic;

public static class EncodedStrings
{
    public static string Decode(string text, int key) => text;
}
