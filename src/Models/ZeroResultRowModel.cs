/*
 * Holds one grid row for a searched query: its store and language names, a count, and the last
 * search time as text.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Search.Elastic.Models;

public record ZeroResultRowModel : BaseNopModel
{
    public string Query { get; set; }

    public string StoreName { get; set; }

    public string LanguageName { get; set; }

    public int Count { get; set; }

    public string LastSearchedOn { get; set; }
}
