/*
 * Starts the whole host on a loopback address against the fixture's test database, stores one
 * zero-result row through a repository taken from the running app's own services, and sends a
 * plain GET to the configuration page's clear-zero-results action. The test passes only if the
 * host answers 405 Method Not Allowed and the row is still in the table, so a link or typed
 * address cannot empty it.
 */
using Host;
using MelveVo.Plugin.Search.Elastic.Domain;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Tests;

/// <summary>The configuration page's actions as the host routes them over HTTP.</summary>
public class AdminRouteTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task ALinkToClearTheZeroResultsDeletesNothing()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Services.AddStore(database.Configuration, AppContext.BaseDirectory);
        await using var app = builder.Build();
        // Port 0 lets the operating system pick a free port; once StartAsync returns, app.Urls
        // holds the address actually bound, which the request below is built from.
        app.Urls.Add("http://127.0.0.1:0");
        app.MapStore();
        await app.StartAsync();

        var zeroResults = app.Services.CreateScope().ServiceProvider.GetRequiredService<IRepository<ElasticZeroResult>>();
        await zeroResults.InsertAsync(new ElasticZeroResult { Query = "blue teapot", StoreId = 1, LanguageId = 1, Count = 3 });

        using var client = new HttpClient();
        var response = await client.GetAsync(app.Urls.Single() + "/Admin/ElasticSearchSettings/ClearZeroResults");
        Assert.Equal(System.Net.HttpStatusCode.MethodNotAllowed, response.StatusCode);
        Assert.Single(zeroResults.Table);
        await app.StopAsync();
    }
}
