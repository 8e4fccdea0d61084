using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Search.Elastic.Models;

/// <summary>
/// One row of the golden-query admin grid, with store and language
/// names carried alongside their ids.
/// </summary>
public record GoldenQueryRowModel : BaseNopModel
{
    public int Id { get; set; }
    public string Query { get; set; }
    public int StoreId { get; set; }
    public string StoreName { get; set; }
    public int LanguageId { get; set; }
    public string LanguageName { get; set; }
    public string ExpectedProductIds { get; set; }
    public string Notes { get; set; }
    public int DisplayOrder { get; set; }
}
