/*
 * Stand-in for the plug-in's hidden-string table (EncryptedStrings.Get). The real table decodes
 * the plug-in's own hidden texts; this stand-in decodes nothing and returns the text it is given.
 */
namespace MelveVo.Plugin.Search.Elastic;

public static class EncryptedStrings
{
    public static string Get(string text, int key) => text;
}
