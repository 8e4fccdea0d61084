/*
 * Checks index generations served behind an alias, the contents of product documents, and the
 * create-index body, using PostgreSQL rows and the engine from ElasticStandInFixture. The
 * constructor adds the plug-in's index, sync, stats and synonym services to the shared
 * TestDatabase collection and builds one provider. Get resolves each service from a new scope.
 * SeedAsync adds languages and the store only once but adds new categories, a manufacturer and
 * products on every call, so the tests take ids from what it returns.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Index;
using MelveVo.Plugin.Search.Elastic.Services.Query;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Tests;

/// <summary>
/// The index manager, the create-index schema and the product documents, on a catalogue of two languages
/// in PostgreSQL and the Elasticsearch stand-in.
/// </summary>
public class IndexTests : IClassFixture<TestDatabase>, IClassFixture<ElasticStandInFixture>
{
    private readonly ServiceProvider _provider;

    public IndexTests(TestDatabase database, ElasticStandInFixture engine)
    {
        var services = database.Services;
        // RatingMinReviews is 1, which matches the single rating on the seeded stats row.
        services.AddSingleton(new ElasticSearchSettings { ServerUrls = engine.BaseUrl, RatingMinReviews = 1 });
        services.AddSingleton(new ZENDATRALogger());
        services.AddSingleton<EngineConnectionPool>();
        services.AddSingleton<CircuitBreaker>();
        services.AddScoped<IEngineClient, EngineClient>();
        services.AddScoped<IElasticStateStore, ElasticStateStore>();
        services.AddScoped<IQueueWriter, QueueWriter>();
        services.AddSingleton<ISyncKicker, SyncKicker>();
        services.AddScoped<IDocStateGuard, DocStateGuard>();
        services.AddScoped<IStatsService, StatsService>();
        services.AddScoped<ISynonymService, SynonymService>();
        services.AddScoped<IIndexSchemaBuilder, IndexSchemaBuilder>();
        services.AddScoped<IIndexManager, IndexManager>();
        services.AddScoped<IProductDocumentBuilder, ProductDocumentBuilder>();
        _provider = services.BuildServiceProvider();
    }

    /// <summary>
    /// Every call uses a new scope, so two calls return separate instances of scoped services.
    /// </summary>
    private T Get<T>() => _provider.CreateScope().ServiceProvider.GetRequiredService<T>();

    private async Task<TEntity> InsertAsync<TEntity>(TEntity entity) where TEntity : Nop.Core.BaseEntity
    {
        await Get<IRepository<TEntity>>().InsertAsync(entity);
        return entity;
    }

    /// <summary>Two languages, the store, and a published product with its category path, manufacturer, codes and sales.</summary>
    private async Task<(Product Published, Product Unpublished, Product Deleted)> SeedAsync()
    {
        // The database is shared by the whole class, so languages and the store are inserted only
        // while no language exists. The code below treats ids 1 and 2 as English and German: the
        // German name uses LanguageId 2 and the store's DefaultLanguageId is 1.
        if (!Get<IRepository<Language>>().Table.Any())
        {
            await InsertAsync(new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", Published = true, DisplayOrder = 1 });
            await InsertAsync(new Language { Name = "Deutsch", LanguageCulture = "de-DE", UniqueSeoCode = "de", Published = true, DisplayOrder = 2 });
            await InsertAsync(new Store { Name = "Shop", Url = "http://shop.example/", DefaultLanguageId = 1 });
        }

        var parent = await InsertAsync(new Category { Name = "Clothing", Published = true });
        var category = await InsertAsync(new Category { Name = "Shoes", ParentCategoryId = parent.Id, Published = true });
        var manufacturer = await InsertAsync(new Manufacturer { Name = "Acme", Published = true });
        var published = await InsertAsync(new Product
        {
            Name = "Red shoe", ShortDescription = "<p>A <b>red</b> shoe</p>", Sku = "AB-123", Gtin = "4006381333931",
            Price = 40m, OldPrice = 50m, ManageInventoryMethod = ManageInventoryMethod.ManageStock, StockQuantity = 3,
            ProductTypeId = (int)ProductType.SimpleProduct, Published = true, VisibleIndividually = true,
            CreatedOnUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc)
        });
        // Only the German name is localized, so the English field falls back to Product.Name.
        await InsertAsync(new LocalizedProperty { EntityId = published.Id, LanguageId = 2, LocaleKeyGroup = nameof(Product), LocaleKey = nameof(Product.Name), LocaleValue = "Roter Schuh" });
        await InsertAsync(new ProductCategory { ProductId = published.Id, CategoryId = category.Id, DisplayOrder = 7 });
        await InsertAsync(new ProductManufacturer { ProductId = published.Id, ManufacturerId = manufacturer.Id, DisplayOrder = 2, IsFeaturedProduct = true });
        // These stats values come back later in the document: BestSellerScore as pop and
        // RatingBayes as stats[0].rb.
        await InsertAsync(new Domain.ElasticProductStats { ProductId = published.Id, BestSellerScore = 1.5m, UnitsSold = 3, RatingCount = 1, RatingAvg = 4m, RatingBayes = 4.2m, UpdatedOnUtc = DateTime.UtcNow });
        // The unpublished product and the deleted one are the two ineligible cases.
        var unpublished = await InsertAsync(new Product { Name = "Hidden shoe", VisibleIndividually = true });
        var deleted = await InsertAsync(new Product { Name = "Gone shoe", Published = true, Deleted = true, VisibleIndividually = true });
        return (published, unpublished, deleted);
    }

    private async Task<IndexMeta> MetaOfTwoLanguagesAsync()
    {
        // The meta lists every language id the language service returns, which covers both seeded
        // languages.
        var languages = await Get<Nop.Services.Localization.ILanguageService>().GetAllLanguagesAsync();
        return new IndexMeta { LanguageIds = languages.Select(language => language.Id).ToList() };
    }

    private async Task<EngineResponse> SendAsync(EngineRequest request)
    {
        var response = await Get<IEngineClient>().SendAsync(request);
        // A HEAD request may fail without tripping the assert, so a caller can read a 404 to
        // confirm that an index is gone.
        Assert.True(response.IsSuccess || request.Method == HttpMethod.Head, response.Error);
        return response;
    }

    private async Task LoadAsync(string indexName, IEnumerable<ProductDocument> documents)
    {
        var body = new StringBuilder();
        // Builds NDJSON for _bulk: an index action line with the product id, then the document
        // source, each ending in a newline.
        foreach (var document in documents)
            body.Append($"{{\"index\":{{\"_id\":\"{document.ProductId}\"}}}}\n{document.Json}\n");
        var response = await SendAsync(EngineRequest.Post($"{indexName}/_bulk", body.ToString(), EngineRequestKind.Bulk, "application/x-ndjson"));
        // _bulk can answer with success while individual items fail, so the errors flag in the
        // body is checked as well.
        Assert.False(JsonNode.Parse(response.Body)!["errors"]!.GetValue<bool>(), response.Body);
    }

    [Fact]
    public async Task GenerationsServeThroughTheAliasRollBackAndOldOnesAreDeleted()
    {
        var (published, unpublished, _) = await SeedAsync();
        var manager = Get<IIndexManager>();
        var documents = await Get<IProductDocumentBuilder>().BuildAsync([published.Id, unpublished.Id], await MetaOfTwoLanguagesAsync());

        var first = await manager.CreateIndexAsync(forRebuild: true);
        Assert.True(first.Success, first.Error);
        // A new rebuild generation is not yet behind the alias, so the reason for not serving is
        // alias-missing.
        Assert.Equal("alias-missing", await manager.GetNotServingReasonAsync());
        // Only eligible documents are loaded. Of the two products only the published one is
        // eligible, which is why the alias count below is 1.
        await LoadAsync(first.IndexName, documents.Where(document => document.Eligible));
        Assert.True(await manager.FinishBulkLoadAsync(first.IndexName));
        Assert.True(await manager.SwapAliasAsync(first.IndexName));

        Assert.True(await Get<IIndexManager>().IsServingAsync());
        var meta = await manager.GetServingMetaAsync();
        // The serving meta carries the current mapping version, both language ids, and the store
        // URL without its trailing slash.
        Assert.Equal(ElasticDefaults.MappingVersion, meta.MappingVersion);
        Assert.Equal((await MetaOfTwoLanguagesAsync()).LanguageIds, meta.LanguageIds);
        Assert.Equal("http://shop.example", meta.SiteUrl);
        Assert.Equal(1, await manager.CountAsync(manager.GetAliasName()));

        // A second rebuild gets a new index name. It is swapped in empty, so the alias count drops
        // to 0.
        var second = await manager.CreateIndexAsync(forRebuild: true);
        Assert.NotEqual(first.IndexName, second.IndexName);
        Assert.True(await manager.FinishBulkLoadAsync(second.IndexName));
        Assert.True(await manager.SwapAliasAsync(second.IndexName));
        Assert.Equal(second.IndexName, await manager.GetServingIndexNameAsync());
        Assert.Equal(0, await manager.CountAsync(manager.GetAliasName()));
        // This generation is created but never put behind the alias.
        var leftover = await manager.CreateIndexAsync(forRebuild: false);

        // Rollback puts the first generation back behind the alias and records the second as the
        // previous index.
        Assert.True(await manager.RollbackAsync());
        var status = await Get<IIndexManager>().GetStatusAsync();
        Assert.True(status.IsServing, string.Join("; ", status.Messages));
        Assert.Equal(first.IndexName, status.ServingIndex);
        Assert.Equal(second.IndexName, status.PreviousIndex);
        Assert.Equal(1, status.DocumentCount);

        // Cleanup keeps the serving and previous generations and deletes the one that was never
        // served, which then answers 404.
        await manager.DeleteOldGenerationsAsync();
        Assert.True((await SendAsync(EngineRequest.Head(first.IndexName))).IsSuccess);
        Assert.True((await SendAsync(EngineRequest.Head(second.IndexName))).IsSuccess);
        Assert.Equal(404, (await SendAsync(EngineRequest.Head(leftover.IndexName))).StatusCode);

        // An index whose _meta records mapping_version 1 can still be swapped in, but it is not
        // treated as serving and the reason reported is mapping-version.
        await SendAsync(EngineRequest.Put("legacy", "{\"mappings\":{\"_meta\":{\"mapping_version\":1}}}"));
        Assert.True(await manager.SwapAliasAsync("legacy"));
        Assert.False(await manager.IsServingAsync());
        Assert.Equal("mapping-version", await manager.GetNotServingReasonAsync());
    }

    [Fact]
    public async Task ThePublishedProductsDocumentHoldsItsNamesCodesMappingsPriceAndStock()
    {
        var (published, unpublished, deleted) = await SeedAsync();
        var builder = Get<IProductDocumentBuilder>();

        // Documents come back in the order of the ids. Only the published product is eligible, and
        // the unpublished one has no JSON.
        var documents = await builder.BuildAsync([published.Id, unpublished.Id, deleted.Id], await MetaOfTwoLanguagesAsync());

        Assert.Equal([true, false, false], documents.Select(document => document.Eligible));
        Assert.Null(documents[1].Json);
        var document = JsonNode.Parse(documents[0].Json)!.AsObject();
        // Name fields end in the language id. short_l2 has no German value, so it falls back to
        // the short description with its HTML tags removed.
        Assert.Equal("Red shoe", (string)document["name_l1"]);
        Assert.Equal("Roter Schuh", (string)document["name_l2"]);
        Assert.Equal("A red shoe", (string)document["short_l2"]);
        // The SKU is stored in CodeNormalizer.CompactIdentifier form, and the 13-digit GTIN is
        // stored padded to 14 digits with a leading zero.
        Assert.Contains(CodeNormalizer.CompactIdentifier("AB-123"), document["codes"]!.AsArray().Select(code => (string)code));
        Assert.Contains("04006381333931", document["gtin"]!.AsArray().Select(code => (string)code));
        var category = Get<IRepository<ProductCategory>>().Table.Single(mapping => mapping.ProductId == published.Id);
        var parentId = Get<IRepository<Category>>().Table.Single(row => row.Id == category.CategoryId).ParentCategoryId;
        // cat_ids holds only the directly mapped category, while cat_path adds the parent and
        // lists the ids in ascending order.
        Assert.Equal([category.CategoryId], document["cat_ids"]!.AsArray().Select(id => (int)id));
        Assert.Equal(new[] { parentId, category.CategoryId }.Order(), document["cat_path"]!.AsArray().Select(id => (int)id));
        // cat_pos carries the mapping's DisplayOrder of 7, and man_pos marks the manufacturer
        // mapping as featured.
        Assert.Equal(7, (int)document["cat_pos"]![0]!["pos"]);
        Assert.True((bool)document["man_pos"]![0]!["feat"]);
        Assert.Equal("Acme", (string)document["brand_sort_l2"]);
        // price_sort is the price of 40. on_sale is true with an old price of 50 above it.
        // in_stock is true with stock managed and a quantity of 3.
        Assert.Equal(40m, (decimal)document["price_sort"]);
        Assert.True((bool)document["on_sale"]);
        Assert.True((bool)document["in_stock"]);
        Assert.Equal(1.5m, (decimal)document["pop"]);
        Assert.Equal(4.2m, (decimal)document["stats"]![0]!["rb"]);
        Assert.Equal("2026-01-02T03:04:05Z", (string)document["created_on"]);
        // The eligible count equals the number of products in the table that are published, not
        // deleted and visible individually.
        Assert.Equal(Get<IRepository<Product>>().Table.Count(product => product.Published && !product.Deleted && product.VisibleIndividually),
            await builder.CountEligibleProductsAsync());
    }

    [Fact]
    public async Task TheCreateIndexBodyForTwoLanguagesIsAcceptedAndMapsEveryFieldTheDocumentWrites()
    {
        var (published, _, _) = await SeedAsync();
        var meta = await MetaOfTwoLanguagesAsync();
        var languages = await Get<Nop.Services.Localization.ILanguageService>().GetAllLanguagesAsync();
        // The schema is built for both languages with two unit tokens and one enabled synonym
        // rule.
        var body = new IndexSchemaBuilder().BuildCreateIndexBody(new IndexSchemaContext
        {
            Settings = new ElasticSearchSettings { UnitTokens = "mm, cm" },
            Languages = languages,
            Synonyms = [new Domain.ElasticSynonym { Rule = "sneaker, trainer", Enabled = true }]
        });

        // The PUT must succeed, which shows the engine accepts the generated body.
        await SendAsync(EngineRequest.Put("schema", body));
        var document = (await Get<IProductDocumentBuilder>().BuildAsync([published.Id], meta)).Single();
        await LoadAsync("schema", [document]);

        // With dynamic set to strict, a field missing from the mapping would be rejected. So each
        // top-level field the document writes must be mapped, and for an array of objects so must
        // each sub-field of its first element.
        var mapping = JsonNode.Parse((await SendAsync(EngineRequest.Get("schema/_mapping"))).Body)!["schema"]!["mappings"]!;
        Assert.Equal("strict", (string)mapping["dynamic"]);
        foreach (var (field, value) in JsonNode.Parse(document.Json)!.AsObject())
        {
            var property = mapping["properties"]![field];
            Assert.True(property != null, $"{field} is not mapped");
            if (value is JsonArray { Count: > 0 } array && array[0] is JsonObject nested)
                foreach (var (subField, _) in nested)
                    Assert.True(property["properties"]?[subField] != null, $"{field}.{subField} is not mapped");
        }
    }
}
