/*
 * Stand-in for the hidden constant holder c of the enable/disable piece of the settings controller.
 * The real holder keeps the plug-in's own hidden texts; every member of this stand-in is an empty string.
 */
namespace MelveVo.Plugin.Search.Elastic.Controllers;

internal static class c
{
    internal const string f = "", bd = "", be = "", bg = "", bh = "", bi = "", bj = "", bk = "", bl = "",
        bm = "", bn = "", bp = "", bq = "", br = "", bu = "", bv = "", bw = "";
}
