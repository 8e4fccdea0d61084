/*
 * Tests the plug-in's configuration controller against a real host service provider, a test engine
 * and a local licence endpoint. SettingsPageFixture starts the licence server, points the
 * configured server URL at it, builds the provider and seeds one store, one language, the locale
 * resources and default settings aimed at the engine. SettingsPageTests.Page builds a fresh scope,
 * HTTP context and controller for each action, so one action's ModelState and TempData never leak
 * into the next. Tests read the outcome through TempData notifications, the returned result type
 * or the settings stored again.
 */
using System.Text;
using System.Text.Json;
using Host;
using MelveVo.Plugin.Search.Elastic.Controllers;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Models;
using MelveVo.Plugin.Search.Elastic.Services.Query;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;

namespace MelveVo.Plugin.Search.Elastic.Tests;

/// <summary>
/// A database of its own with a store, a language holding the plug-in's texts and the plug-in's default settings
/// aimed at the Elasticsearch stand-in; the services are the host's, as the test database builds them.
/// </summary>
public sealed class SettingsPageFixture : IDisposable
{
    /// <summary>
    /// Each fixture owns its own database, engine and licence web app; Dispose releases all three.
    /// </summary>
    private readonly TestDatabase _database = new();
    private readonly ElasticStandInFixture _engine = new();
    /// <summary>
    /// Built at construction but not started until the fixture constructor has bound it to a free
    /// port.
    /// </summary>
    private readonly WebApplication _licenceServer = WebApplication.CreateBuilder().Build();

    public SettingsPageFixture()
    {
        // Port 0 lets the OS pick a free port; the real address appears in Urls after StartAsync.
        _licenceServer.Urls.Add("http://127.0.0.1:0");
        _licenceServer.MapLicenceServer();
        _licenceServer.StartAsync().GetAwaiter().GetResult();
        // Reads the bound address back with Single, so exactly one URL must be registered; the
        // "/licence" path is appended to it.
        _database.Configuration[TestDataPlugin.ServerUrlSetting] = _licenceServer.Urls.Single() + "/licence";
        Provider = _database.Services.BuildServiceProvider();
        // Sets the global engine provider only when none is set yet, so a provider installed by
        // another fixture is left as it is.
        EngineContext.Current.ServiceProvider ??= Provider;
        EngineUrl = _engine.BaseUrl.TrimEnd('/');
        // Seeding needs Provider and EngineUrl, so it runs last.
        SeedAsync().GetAwaiter().GetResult();
    }

    public ServiceProvider Provider { get; }

    public string EngineUrl { get; }

    public Store Store { get; } = new() { Name = "Store" };

    public Language Language { get; } = new() { Name = "English", LanguageCulture = "en-US", Published = true };

    private async Task SeedAsync()
    {
        var services = Provider.CreateScope().ServiceProvider;
        await services.GetRequiredService<IRepository<Store>>().InsertAsync(Store);
        await services.GetRequiredService<IRepository<Language>>().InsertAsync(Language);
        // Loads every resource from the plug-in's install list, so tests can compare messages with
        // InstallLocaleResources.Resources directly.
        await services.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(InstallLocaleResources.Resources.ToDictionary());
        var settings = ElasticSearchPlugin.CreateDefaultSettings();
        // Overrides the default server list so the saved settings reach this fixture's engine.
        settings.ServerUrls = EngineUrl;
        await services.GetRequiredService<ISettingService>().SaveSettingAsync(settings);
    }

    public void Dispose()
    {
        // The provider goes first, while the servers it may call are still up.
        Provider.Dispose();
        _licenceServer.StopAsync().GetAwaiter().GetResult();
        _engine.Dispose();
        _database.Dispose();
    }
}

/// <summary>
/// The configuration page's jobs through its controller as the host builds it. The page writes the debug log, so it
/// does not run beside the debug log's own test.
/// </summary>
[Collection("Debug log")]
public class SettingsPageTests(SettingsPageFixture fixture) : IClassFixture<SettingsPageFixture>
{
    private readonly ServiceProvider _provider = fixture.Provider;
    private readonly string _engineUrl = fixture.EngineUrl;
    private readonly Store _store = fixture.Store;
    private readonly Language _language = fixture.Language;

    /// <summary>
    /// Each call makes a new scope and a controller bound to a fresh HttpContext, which is also set
    /// on IHttpContextAccessor for services that read the current request.
    /// </summary>
    private (ElasticSearchSettingsController Controller, IServiceProvider Services) Page()
    {
        var services = _provider.CreateScope().ServiceProvider;
        var httpContext = new DefaultHttpContext { RequestServices = services };
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = httpContext;
        var controller = ActivatorUtilities.CreateInstance<ElasticSearchSettingsController>(services);
        // An empty route and action descriptor are enough for the controller to have ModelState
        // and TempData.
        controller.ControllerContext = new ControllerContext(new ActionContext(httpContext, new RouteData(), new ControllerActionDescriptor()));
        return (controller, services);
    }

    /// <summary>
    /// Notifications are stored as one JSON string under the notification key; a missing or
    /// non-string entry gives an empty list.
    /// </summary>
    private static List<NotifyData> Notifications(Controller controller) =>
        controller.TempData[NopMessageDefaults.NotificationListKey] is string json
            ? JsonSerializer.Deserialize<List<NotifyData>>(json)
            : [];

    /// <summary>The page's model as GET Configure fills it, which is what its form posts back.</summary>
    private async Task<ConfigurationModel> ShownModelAsync()
    {
        // GET Configure must return a view, and its model is reused below as the posted form.
        var result = Assert.IsType<ViewResult>(await Page().Controller.Configure());
        return Assert.IsType<ConfigurationModel>(result.Model);
    }

    private async Task<ElasticSearchSettings> StoredSettingsAsync() =>
        await Page().Services.GetRequiredService<ISettingService>().LoadSettingAsync<ElasticSearchSettings>();

    [Fact]
    public async Task SavingStoresValidSettingsAndRefusesABadServerUrlOrAMissingApiKey()
    {
        // Every save below posts a copy of this shown model with one field changed, so all other
        // fields stay valid.
        var shown = await ShownModelAsync();
        // A cloud id in "name:base64" form whose Base64 part ends in "==" padding; the check on
        // the next line proves the padding is there.
        var cloudId = "shop:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("eu-west.example.io$abc$kb"));
        Assert.EndsWith("==", cloudId);
        // The "==" padding must survive validation and storage unchanged.
        Assert.IsType<RedirectToActionResult>(await Page().Controller.Save(shown with { CloudId = cloudId }));
        Assert.Equal(cloudId, (await StoredSettingsAsync()).CloudId);

        // The trailing slash is posted on purpose: the stored ServerUrls must equal the trimmed
        // EngineUrl.
        var saved = Assert.IsType<RedirectToActionResult>(await Page().Controller.Save(shown with { ServerUrls = _engineUrl + "/", NameBoost = 7.5m }));
        Assert.Equal("Configure", saved.ActionName);
        var settings = await StoredSettingsAsync();
        Assert.Equal(_engineUrl, settings.ServerUrls);
        Assert.Equal(7.5m, settings.NameBoost);

        // Stored with Enabled on before the invalid posts that follow.
        settings.Enabled = true;
        await Page().Services.GetRequiredService<ISettingService>().SaveSettingAsync(settings);
        var (page, _) = Page();
        // A refused save gives back the view, not a redirect, with the error on the ServerUrls
        // field.
        Assert.IsType<ViewResult>(await page.Save(shown with { ServerUrls = "not a server" }));
        Assert.Equal(InstallLocaleResources.Resources["Plugins.Search.Elastic.ServersRequired"],
            Assert.Single(page.ModelState[nameof(shown.ServerUrls)].Errors).ErrorMessage);

        (page, _) = Page();
        // Choosing API-key auth without an API key is refused with the error on ApiKey.
        Assert.IsType<ViewResult>(await page.Save(shown with { AuthTypeId = (int)EngineAuthType.ApiKey }));
        Assert.Equal(InstallLocaleResources.Resources["Plugins.Search.Elastic.ApiKeyRequired"],
            Assert.Single(page.ModelState[nameof(shown.ApiKey)].Errors).ErrorMessage);
        // Neither refused post changed the stored server list.
        Assert.Equal(_engineUrl, (await StoredSettingsAsync()).ServerUrls);
    }

    [Fact]
    public async Task AddsThenDeletesASynonymAndAGoldenQuery()
    {
        var (page, services) = Page();
        await page.AddSynonym(new ConfigurationModel { NewSynonymRule = "tv, television" });
        // The rule is found by its text because the shared database may hold other synonyms.
        var synonym = Assert.Single(await services.GetRequiredService<ISynonymService>().GetAllAsync(false), s => s.Rule.Contains("television"));
        await Page().Controller.DeleteSynonym(synonym.Id);
        Assert.DoesNotContain(await Page().Services.GetRequiredService<ISynonymService>().GetAllAsync(false), s => s.Id == synonym.Id);

        // NewGoldenExpectedIds mixes ";" and space separators and repeats 3.
        Assert.IsType<RedirectToActionResult>(await Page().Controller.AddGoldenQuery(new ConfigurationModel
        {
            NewGoldenQuery = "tv", NewGoldenExpectedIds = "3; 1 3", NewGoldenStoreId = _store.Id, NewGoldenLanguageId = _language.Id
        }));
        var goldenQueries = services.GetRequiredService<IRepository<ElasticGoldenQuery>>();
        var goldenQuery = Assert.Single(goldenQueries.Table.Where(q => q.Query == "tv"));
        // "3; 1 3" is stored as "3,1": the separators are normalised to commas and the repeated 3
        // is dropped, keeping the first order.
        Assert.Equal("3,1", goldenQuery.ExpectedProductIds);
        await Page().Controller.DeleteGoldenQuery(goldenQuery.Id);
        Assert.Empty(goldenQueries.Table.Where(q => q.Id == goldenQuery.Id));
    }

    [Fact]
    public async Task ProcessingTheQueueNowReportsItsSummary()
    {
        var (page, _) = Page();
        await page.ProcessQueueNow();
        // With nothing queued, each of the five counts in the summary template is formatted as
        // "0".
        var summary = string.Format(InstallLocaleResources.Resources["elasticsearch.queue.Summary"], "0", "0", "0", "0", "0");
        var notification = Assert.Single(Notifications(page));
        Assert.Equal(NotifyType.Success, notification.Type);
        // StartsWith allows extra text after the summary.
        Assert.StartsWith(summary, notification.Message);
    }

    [Fact]
    public async Task ReconcileNowStartsTheReconcileAfterARebuild()
    {
        var (page, services) = Page();
        await page.Rebuild();
        var rebuild = services.GetRequiredService<IRebuildService>();
        // Polls up to 300 times at 100 ms, about 30 seconds, while the rebuild runs in the
        // background.
        for (var wait = 0; wait < 300 && (await rebuild.GetStateAsync()).Status == RebuildStatus.Running; wait++)
            await Task.Delay(100);
        Assert.Equal(RebuildStatus.Succeeded, (await rebuild.GetStateAsync()).Status);

        (page, services) = Page();
        // Started in a new scope, once the rebuild has succeeded.
        await page.ReconcileNow();
        var notification = Assert.Single(Notifications(page));
        Assert.Equal(InstallLocaleResources.Resources["elasticsearch.reconcile.Started"], notification.Message);
        // Waits for the reconcile lock to be released so the background reconcile is not still
        // running when the test ends.
        for (var wait = 0; wait < 300 && await services.GetRequiredService<ILocker>().IsTaskRunningAsync(ElasticDefaults.ReconcileLockKey); wait++)
            await Task.Delay(100);
    }

    [Fact]
    public async Task RollbackWithoutAPreviousIndexIsRefused()
    {
        var (page, _) = Page();
        // The fixture never built a previous index, so there is nothing to roll back to.
        await page.Rollback();
        var notification = Assert.Single(Notifications(page));
        Assert.Equal(NotifyType.Error, notification.Type);
        Assert.Equal(InstallLocaleResources.Resources["elasticsearch.rollback.Failed"], notification.Message);
    }

    [Fact]
    public async Task DebugLogIsDownloadedAfterAWriteAndEmptyAfterClearing()
    {
        var (page, services) = Page();
        // A fresh marker, so content left by other tests cannot satisfy the checks.
        var marker = Guid.NewGuid().ToString("N");
        await services.GetRequiredService<ZENDATRALogger>().LogMessageAsync(marker);
        var file = Assert.IsType<FileContentResult>(await page.GetLogFile());
        Assert.Contains(marker, Encoding.UTF8.GetString(file.FileContents));

        await Page().Controller.ClearLogFile();
        var afterClearing = await Page().Controller.GetLogFile();
        // A result that is not a file counts as an empty log.
        Assert.DoesNotContain(marker, afterClearing is FileContentResult rest ? Encoding.UTF8.GetString(rest.FileContents) : string.Empty);
    }

    [Fact]
    public async Task ExtendingTheTrialReportsTheServersRefusal()
    {
        var (page, _) = Page();
        // The licence server mapped in the fixture answers the extension request, and the page
        // reports it as an error notification.
        await page.ExtendTrial();
        var notification = Assert.Single(Notifications(page));
        Assert.Equal(NotifyType.Error, notification.Type);
        Assert.Contains("refused", notification.Message);
    }
}
