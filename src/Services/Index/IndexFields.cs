/*
 * Holds the short string names used for index document fields, their sub-fields, nested
 * sub-document keys, and analyzer and normalizer names, so code that builds or queries the index
 * spells them identically. The helper methods compose these names: the per-language analyzer
 * helpers append the language id, Lang adds a language marker to a field name, and Sub and Nested
 * join a parent and child name with a dot. The class keeps no state, since every member is a
 * constant or a pure string function.
 */
namespace MelveVo.Plugin.Search.Elastic.Services.Index;

public static class IndexFields
{
    public const string ProductId = "pid";
    
    public const string DisplayOrder = "dorder";
    
    public const string VendorId = "vendor_id";
    
    public const string ProductType = "ptype";
    
    public const string ParentGroupedProductId = "parent_id";
    
    public const string StoreIds = "store_ids";
    
    public const string Acl = "acl";
    
    public const string Published = "published";
    
    public const string VisibleIndividually = "visible";
    
    public const string AvailableFrom = "avail_from";
    
    public const string AvailableTo = "avail_to";
    
    public const string MarkAsNew = "mark_new";
    
    public const string NewFrom = "new_from";
    
    public const string NewTo = "new_to";
    
    public const string CreatedOn = "created_on";
    
    public const string NewestOn = "newest_on";
    
    public const string Price = "price";
    
    public const string PriceSort = "price_sort";
    
    public const string OldPrice = "old_price";
    
    public const string OnSale = "on_sale";
    
    public const string InStock = "in_stock";
    
    public const string CategoryIds = "cat_ids";
    
    public const string CategoryIdsNotFeatured = "cat_ids_nf";
    
    public const string CategoryPath = "cat_path";
    
    public const string CategoryPositions = "cat_pos";
    
    public const string ManufacturerIds = "man_ids";
    
    public const string ManufacturerIdsNotFeatured = "man_ids_nf";
    
    public const string ManufacturerPositions = "man_pos";
    
    public const string TagIds = "tag_ids";
    
    public const string SpecOptionIds = "spec_opt";
    
    public const string SpecOptionIdsAll = "spec_opt_all";
    
    public const string SpecAttributeIds = "spec_attr";
    
    public const string ChildIds = "child_ids";
    
    public const string Popularity = "pop";
    
    public const string Stats = "stats";
    
    public const string RatingCount = "rating_count";
    
    public const string RatingAvg = "rating_avg";
    
    public const string RatingBayes = "rating_bayes";
    
    public const string Codes = "codes";
    
    public const string Gtin = "gtin";
    
    public const string CodesPrefix = "codes_pre";
    
    public const string CodesTrigram = "codes_tri";
    
    /// <summary>
    /// These keys carry no path of their own, so they are combined with one through Nested. For
    /// example, Nested(CategoryPositions, NestedPosition) yields "cat_pos.pos".
    /// </summary>
    public const string NestedCategoryId = "cid";
    
    public const string NestedManufacturerId = "mid";
    
    public const string NestedPosition = "pos";
    
    public const string NestedFeatured = "feat";
    
    public const string NestedStoreId = "sid";
    
    public const string NestedBestSeller = "bs";
    
    public const string NestedUnits = "units";
    
    public const string NestedRatingCount = "rc";
    
    public const string NestedRatingAvg = "ra";
    
    public const string NestedRatingBayes = "rb";
    
    public const string Name = "name";
    
    public const string Brand = "brand";
    
    public const string Categories = "cat";
    
    public const string Tags = "tags";
    
    public const string Specs = "spec";
    
    public const string Keywords = "kw";
    
    public const string Variants = "var";
    
    public const string ShortDescription = "short";
    
    public const string FullDescription = "full";
    
    public const string All = "all";
    
    public const string AllWithDescriptions = "alld";
    
    public const string AllParts = "allp";
    
    public const string NameSort = "name_sort";
    
    public const string BrandSort = "brand_sort";
    
    public const string NameCompact = "name_compact";

    /// <summary>
    /// These are the child part passed to Sub, so Sub(Name, SubExact) gives "name.exact" and
    /// Sub(Name, SubAutocomplete) gives "name.ac".
    /// </summary>
    public const string SubExact = "exact";

    public const string SubAutocomplete = "ac";

    public const string SubTrigram = "tri";

    public const string SubShingle = "shingle";

    /// <summary>
    /// Lang hard-codes the same "_l" text in its format string rather than reading this constant,
    /// so changing this value alone leaves Lang's output unchanged.
    /// </summary>
    public const string LanguageSeparator = "_l";

    public const string SortNormalizer = "zendatra_sort_norm";

    public const string CodeNormalizer = "zendatra_code_norm";

    public const string ExactAnalyzer = "zendatra_exact";

    public const string AutocompleteIndexAnalyzer = "zendatra_ac_index";

    public const string AutocompleteSearchAnalyzer = "zendatra_ac_search";

    public const string TrigramAnalyzer = "zendatra_trigram";

    public const string ShingleAnalyzer = "zendatra_shingle";

    public const string CodePrefixIndexAnalyzer = "zendatra_code_pre_index";

    public const string CodePrefixSearchAnalyzer = "zendatra_code_pre_search";

    public const string CodeTrigramAnalyzer = "zendatra_code_tri";

    /// <summary>
    /// The language id follows an underscore, so TextAnalyzer(2) returns "zendatra_text_2" and
    /// SearchAnalyzer(2) returns "zendatra_search_2".
    /// </summary>
    public static string TextAnalyzer(int languageId) => $"zendatra_text_{languageId}";
    
    public static string SearchAnalyzer(int languageId) => $"zendatra_search_{languageId}";
    
    public static string PartsAnalyzer(int languageId) => $"zendatra_parts_{languageId}";
    
    /// <summary>
    /// This shares the "zendatra_parts_" prefix with PartsAnalyzer. For language 1 it returns
    /// "zendatra_parts_search_1", while PartsAnalyzer returns "zendatra_parts_1".
    /// </summary>
    public static string PartsSearchAnalyzer(int languageId) => $"zendatra_parts_search_{languageId}";

    /// <summary>
    /// The marker and the id are appended with no further separator, so Lang(Name, 3) is "name_l3"
    /// and Lang(All, 3) is "all_l3".
    /// </summary>
    public static string Lang(string baseName, int languageId) => $"{baseName}_l{languageId}";

    /// <summary>
    /// This is plain concatenation with no checks, and C# turns a null operand into empty text, so
    /// Sub(Name, null) returns "name.".
    /// </summary>
    public static string Sub(string field, string subField) => field + "." + subField;

    /// <summary>
    /// This produces the same dotted form as Sub. For example, Nested(ManufacturerPositions,
    /// NestedManufacturerId) returns "man_pos.mid".
    /// </summary>
    public static string Nested(string path, string subField) => path + "." + subField;
}
