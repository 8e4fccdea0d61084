using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Search.Elastic.Models;

/// <summary>
/// What the search-notice widget needs to say about a query: what was
/// asked for, and what it gave back instead.
/// </summary>
public record SearchNoticeModel : BaseNopModel
{
    public string Query { get; set; }
    public string Suggestion { get; set; }
    public string SuggestionUrl { get; set; }
    public bool IsRelaxed { get; set; }
    public string RelaxedMessage { get; set; }
}
