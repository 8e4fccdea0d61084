using MelveVo.Plugin.Search.Elastic.Domain;

namespace MelveVo.Plugin.Search.Elastic.Services.Diagnostics;

/// <summary>
/// Full-fidelity input for the admin search console. Every knob the storefront feeds the
/// search service is exposed here, so the console shows how a real request would behave —
/// the store, the page type and the sort together select the product ranking exactly as
/// they do in the storefront.
/// </summary>
public class ConsoleRequest
{
    public string Query { get; set; }
    public int EntityId { get; set; }
    public int SortId { get; set; }
    public int StoreId { get; set; }
    public int LanguageId { get; set; }
    public ListingPageType PageType { get; set; } = ListingPageType.Search;
    public IList<int> CustomerRoleIds { get; set; } = new List<int>();
    public int PageSize { get; set; } = 20;
}

public class ConsoleResult
{
    public bool Success { get; set; }
    public string Error { get; set; }
    public long TookMs { get; set; }
    public int TotalCount { get; set; }
    public IList<ConsoleHit> Hits { get; set; } = new List<ConsoleHit>();

    /// <summary>The search stage that produced this answer.</summary>
    public SearchStage Stage { get; set; }

    /// <summary>The did-you-mean text offered when the search found nothing.</summary>
    public string Suggestion { get; set; }

    /// <summary>The body that was sent, for the console's request pane.</summary>
    public string RequestJson { get; set; }
}

public class ConsoleHit
{
    public int Position { get; set; }
    public int ProductId { get; set; }
    public string Name { get; set; }
    public string Sku { get; set; }
    public bool Published { get; set; }
}
