/*
 * Holds one synonym rule as a grid row, with its language id and name, an enabled flag and a
 * display order.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Search.Elastic.Models;

public record SynonymRowModel : BaseNopModel
{
    public int Id { get; set; }

    public int LanguageId { get; set; }

    public string LanguageName { get; set; }

    public string Rule { get; set; }

    public bool Enabled { get; set; }

    public int DisplayOrder { get; set; }
}
