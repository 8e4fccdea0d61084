/*
 * Declares the plugin's enums for engine distribution and authentication, description search,
 * queue items, rebuild status, search stages, and listing scope, page type and executor, plus the
 * source of the newest date. Every member has an explicit number, mostly spaced by ten, so
 * reordering members does not change their values.
 */
namespace MelveVo.Plugin.Search.Elastic.Domain;

public enum EngineDistribution
{
    Unknown = 0,
    Elasticsearch = 10,
    OpenSearch = 20
}

public enum EngineAuthType
{
    None = 0,
    Basic = 10,
    ApiKey = 20
}

public enum DescriptionSearchMode
{
    WhenRequested = 0,
    Always = 10,
    Never = 20
}

public enum QueueItemKind
{
    Product = 0,
    Category = 10,
    Manufacturer = 20,
    SpecificationAttribute = 30,
    SpecificationAttributeOption = 40,
    ProductTag = 50,
    Full = 100
}

public enum QueueItemStatus
{
    Pending = 0,
    Failed = 10
}

public enum RebuildStatus
{
    Idle = 0,
    Running = 10,
    Succeeded = 20,
    Failed = 30,
    Cancelled = 40
}

/// <summary>
/// The search notice treats Fuzzy and Relaxed as a relaxed match. None, Strict and Prefix are not
/// treated as relaxed.
/// </summary>
public enum SearchStage
{
    None = 0,
    Strict = 10,
    Fuzzy = 20,
    Relaxed = 30,
    Prefix = 40
}

public enum ListingScope
{
    SearchOnly = 0,
    Listings = 10,
    ListingsAndFacets = 20
}

public enum ListingPageType
{
    None = 0,
    Category = 10,
    Manufacturer = 20,
    Vendor = 30,
    Tag = 40,
    Search = 50,
    Autocomplete = 60
}

public enum ListingExecutor
{
    None = 0,
    Engine = 10,
    SqlSort = 20,
    Inner = 30
}

public enum NewestDateSource
{
    CreatedOn = 0,
    MarkAsNewStartOrCreatedOn = 10
}
