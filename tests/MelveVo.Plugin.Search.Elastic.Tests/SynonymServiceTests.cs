/*
 * Tests the synonym service against a fresh database. It covers rules the service rejects, how
 * stored rules are normalised, and the rebuild flag set by inserts. It ends with a CSV export and
 * import round trip in which rules already present are skipped.
 */
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Services.Query;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Microsoft.Extensions.DependencyInjection;

namespace MelveVo.Plugin.Search.Elastic.Tests;

public class SynonymServiceTests : IClassFixture<TestDatabase>
{
    private readonly ServiceProvider _provider;

    public SynonymServiceTests(TestDatabase database)
    {
        _provider = database.Services.BuildServiceProvider();
    }

    [Fact]
    public async Task ValidRulesAreKeptAndRoundTripThroughExportAndImport()
    {
        using var scope = _provider.CreateScope();
        var synonyms = scope.ServiceProvider.GetRequiredService<ISynonymService>();

        // Validate returns a non-null value for each of these rules, and InsertAsync throws
        // ArgumentException rather than storing one of them.
        Assert.NotNull(synonyms.Validate("#shoe,sneaker"));
        Assert.NotNull(synonyms.Validate("shoe"));
        Assert.NotNull(synonyms.Validate(new string('a', 2001) + ",b"));
        await Assert.ThrowsAsync<ArgumentException>(() => synonyms.InsertAsync(new ElasticSynonym { Rule = "shoe" }));

        await synonyms.InsertAsync(new ElasticSynonym { Rule = " sneaker ,  trainer ", Enabled = true });
        await synonyms.InsertAsync(new ElasticSynonym { Rule = "tee,t shirt=>tshirt", LanguageId = 2, Enabled = false });
        // Each insert leaves the rebuild-required state entry with a value starting with the
        // synonyms-changed text.
        Assert.StartsWith("synonyms changed", await scope.ServiceProvider.GetRequiredService<IElasticStateStore>().GetAsync(ElasticDefaults.StateRebuildRequired));

        // Passing false still returns the disabled rule. Stored rules come back trimmed around
        // commas and with single spaces around =>, and LanguageId defaults to 0.
        var before = (await synonyms.GetAllAsync(false)).Select(s => (s.LanguageId, s.Rule, s.Enabled)).ToList();
        Assert.Equal(new[] { (0, "sneaker,trainer", true), (2, "tee,t shirt => tshirt", false) }, before);

        var csv = await synonyms.ExportCsvAsync();
        foreach (var synonym in await synonyms.GetAllAsync(false))
            await synonyms.DeleteAsync(synonym);
        // Importing into the emptied table restores both rules, while the second import returns 0
        // because each row already exists.
        Assert.Equal(2, await synonyms.ImportCsvAsync(csv));
        Assert.Equal(before, (await synonyms.GetAllAsync(false)).Select(s => (s.LanguageId, s.Rule, s.Enabled)));
        Assert.Equal(0, await synonyms.ImportCsvAsync(csv));
    }
}
