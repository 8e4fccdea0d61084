/*
 * Unit checks of the query text path with no database or engine. QueryNormalizer turns raw input
 * into display, text, phrase, token and compact forms. RelevanceBuilder turns a normalised query
 * plus RelevanceOptions into Elasticsearch JSON for the strict, fuzzy, suggest and business-boost
 * parts. The assertions match exact JSON fragments, and JsonObject keeps insertion order, so
 * changing field names, boosts or property order breaks them.
 */
using System.Text.Json.Nodes;
using MelveVo.Plugin.Search.Elastic.Services.Query;

namespace MelveVo.Plugin.Search.Elastic.Tests;

public class QueryBuilderTests
{
    [Fact]
    public void NormalizerKeepsWordBoundariesAndRecognisesCodes()
    {
        // The input has outer and doubled spaces and a zero-width space (U+200B). All of them
        // collapse to single spaces, and the quoted pair is kept as one phrase.
        var words = QueryNormalizer.Normalize("  Red \u200B shoes  \"running  shoe\" ");
        Assert.Equal("Red shoes \"running shoe\"", words.Display);
        // Text drops the quotes. Tokens are lower-cased and keep the phrase's words in place and
        // in order.
        Assert.Equal("Red shoes running shoe", words.Text);
        Assert.Equal(new[] { "running shoe" }, words.Phrases);
        Assert.Equal(new[] { "red", "shoes", "running", "shoe" }, words.Tokens);
        Assert.False(words.LooksLikeCode);
        // The log form is the display form lower-cased, with its quotes kept.
        Assert.Equal("red shoes \"running shoe\"", QueryNormalizer.ToLogForm(words, 400));

        // A hyphenated letter-and-digit query counts as a code. Its compact form is lower-cased
        // with the hyphen removed.
        var code = QueryNormalizer.Normalize("AB-1234");
        Assert.True(code.LooksLikeCode);
        Assert.Equal("ab1234", code.Compact);
        Assert.True(QueryNormalizer.Normalize("   ").IsEmpty);
    }

    [Fact]
    public void RelevanceBuilderBuildsTheStagesItsRulesSay()
    {
        // Language 1 gives the _l1 field suffix, and the settings' NameBoost and BrandBoost appear
        // as ^6 and ^4 on those fields.
        var settings = new ElasticSearchSettings { NameBoost = 6, BrandBoost = 4, PopularityWeight = 0.1m, InStockBoost = 0.1m, MaxBusinessBoost = 1.5m };
        var options = new RelevanceOptions { LanguageId = 1, Settings = settings };
        var query = QueryNormalizer.Normalize("red shoes");

        var strict = RelevanceBuilder.BuildStrict(query, options, new JsonArray()).ToJsonString();
        Assert.Contains("""{"multi_match":{"query":"red shoes","type":"best_fields","fields":["name_l1^6","brand_l1^4"],"tie_breaker":0.3}}""", strict);
        Assert.Contains("""{"match_phrase":{"name_l1.exact":{"query":"red shoes","slop":1,"boost":8}}}""", strict);
        // The strict stage must not search the full_l1 field.
        Assert.DoesNotContain("full_l1", strict);

        // The in-stock filter and the popularity factor both take their 0.1 values from the
        // settings.
        var boosted = RelevanceBuilder.WrapBusinessBoost(new JsonObject { ["match_all"] = new JsonObject() }, settings).ToJsonString();
        Assert.Contains("""{"filter":{"term":{"in_stock":true}},"weight":0.1}""", boosted);
        Assert.Contains("""{"field_value_factor":{"field":"pop","modifier":"log1p","factor":0.1,"missing":0}}""", boosted);
        // With default settings the wrapper returns the inner query as it was, with no
        // function-score wrapper around it.
        Assert.Equal("""{"match_all":{}}""", RelevanceBuilder.WrapBusinessBoost(new JsonObject { ["match_all"] = new JsonObject() }, new ElasticSearchSettings()).ToJsonString());

        // A query without a usable word has no fuzzy stage.
        Assert.Null(RelevanceBuilder.BuildFuzzy(QueryNormalizer.Normalize("x"), options, new JsonArray()));

        // The suggestion for language 1 reads the name_l1.shingle field and generates candidates
        // from name_l1.tri.
        var suggest = RelevanceBuilder.BuildSuggest(query, 1, new JsonArray(), DateTime.UtcNow)[RelevanceBuilder.SuggestionName]!;
        Assert.Equal("name_l1.shingle", (string)suggest["phrase"]!["field"]);
        Assert.Equal("name_l1.tri", (string)suggest["phrase"]!["direct_generator"]![0]!["field"]);
    }
}
