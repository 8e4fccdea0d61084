/*
 * Drives the plug-in through the host's own service container, checking install and uninstall,
 * refusal of the search provider, the licence server's answer with the system warnings, and the
 * widget zones. Each test resolves an ElasticSearchPlugin from a fresh scope after storing the
 * settings it needs. The constructor starts a local web app that answers licence calls, points the
 * licence URL setting at it and builds a provider from the TestDatabase services, while
 * ElasticStandInFixture supplies the engine address. The tests share one database, so InstallAsync
 * installs only when the stored version setting is absent, and each test overwrites only the
 * settings it needs.
 */
using Host;
using MelveVo.Plugin.Search.Elastic.Components;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Models;
using MelveVo.Plugin.Search.Elastic.Services.Listing;
using MelveVo.Plugin.Search.Elastic.Services.Query;
using MelveVo.Plugin.Search.Elastic.Services.Sync;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Localization;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Search.Elastic.Tests;

/// <summary>
/// The plug-in as the host joins it: install and uninstall, the search provider behind the licence check,
/// the licence server's refusal and warning, and the widgets. One class, as the plug-in reaches services
/// through the one <see cref="EngineContext"/>.
/// </summary>
public sealed class PluginStartTests : IClassFixture<TestDatabase>, IClassFixture<ElasticStandInFixture>, IDisposable
{
    /// <summary>
    /// Local web app with MapLicenceServer's routes, bound to a port the OS picks. Its address
    /// becomes the licence URL setting before the provider is built.
    /// </summary>
    private readonly WebApplication _licenceServer;
    private readonly ServiceProvider _provider;
    private readonly string _engineUrl;

    public PluginStartTests(TestDatabase database, ElasticStandInFixture engine)
    {
        _licenceServer = WebApplication.CreateBuilder().Build();
        // Port 0 asks the OS for any free port, so several instances of this class never collide
        // on a fixed port.
        _licenceServer.Urls.Add("http://127.0.0.1:0");
        _licenceServer.MapLicenceServer();
        _licenceServer.StartAsync().GetAwaiter().GetResult();

        database.Configuration[TestDataPlugin.ServerUrlSetting] = _licenceServer.Urls.Single() + "/licence";
        _provider = database.Services.BuildServiceProvider();
        _engineUrl = engine.BaseUrl;

        // Inserts one published en-US language only when the table is empty. The database fixture
        // outlives each test, and the constructor runs once per test, so without the check every
        // test would add another language. The install test looks up resources by the working
        // language's id.
        using var scope = _provider.CreateScope();
        var languages = scope.ServiceProvider.GetRequiredService<IRepository<Language>>();
        if (!languages.Table.Any())
            languages.InsertAsync(new Language { Name = "English", LanguageCulture = "en-US", Published = true }).GetAwaiter().GetResult();
    }

    /// <summary>Stops the licence server; the services stay, as other test classes may still resolve through <see cref="EngineContext"/>.</summary>
    public void Dispose()
    {
        _licenceServer.StopAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Each call makes a new scope and sets it as EngineContext's provider. Plug-in code that
    /// reaches services through EngineContext then shares the scope the test resolves from, until
    /// the next call replaces it.
    /// </summary>
    private IServiceProvider Scope()
    {
        var services = _provider.CreateScope().ServiceProvider;
        EngineContext.Current.ServiceProvider = services;
        return services;
    }

    /// <summary>Installs the plug-in unless it is, then changes its settings.</summary>
    private async Task<ElasticSearchPlugin> InstallAsync(Action<ElasticSearchSettings> configure = null)
    {
        // A missing setting reads as 0, so a nonzero version marks an installed plug-in. The
        // install test expects 101 after install and 0 after uninstall.
        if (await Scope().GetRequiredService<ISettingService>().GetSettingByKeyAsync<int>("elasticsearchsettings.version") == 0)
            await Scope().GetRequiredService<ElasticSearchPlugin>().InstallAsync();
        // The settings object is resolved, changed by configure and saved in the same scope. The
        // plug-in comes from yet another scope made after the save.
        var services = Scope();
        var settings = services.GetRequiredService<ElasticSearchSettings>();
        configure?.Invoke(settings);
        await services.GetRequiredService<ISettingService>().SaveSettingAsync(settings);
        return Scope().GetRequiredService<ElasticSearchPlugin>();
    }

    /// <summary>
    /// Checks install against the plug-in's own lists. Each of the three task types must be stored
    /// and must name a loadable type implementing IScheduleTask. Each entry of
    /// InstallLocaleResources must be stored for the working language, and the system name must be
    /// among the active widgets. After UninstallAsync each of these must be gone.
    /// </summary>
    [Fact]
    public async Task Install_adds_settings_tasks_resources_and_widget_and_uninstall_removes_them()
    {
        var plugin = await InstallAsync();
        var services = Scope();
        var settingService = services.GetRequiredService<ISettingService>();
        var taskService = services.GetRequiredService<IScheduleTaskService>();
        var languageId = (await services.GetRequiredService<IWorkContext>().GetWorkingLanguageAsync()).Id;
        var taskTypes = new[] { ElasticDefaults.ProcessQueueTaskType, ElasticDefaults.RefreshStatsTaskType, ElasticDefaults.ReconcileTaskType };

        Assert.Equal(101, await settingService.GetSettingByKeyAsync<int>("elasticsearchsettings.version"));
        foreach (var type in taskTypes)
        {
            Assert.NotNull(await taskService.GetTaskByTypeAsync(type));
            // Type.GetType gives null for a name it cannot load, and IsAssignableFrom(null) is
            // false. A wrong type name therefore fails here, with the name as the message.
            Assert.True(typeof(IScheduleTask).IsAssignableFrom(Type.GetType(type)), type);
        }
        // Only the working language's rows, keyed by resource name. A resource that was not stored
        // compares its expected value against null.
        var stored = services.GetRequiredService<IRepository<LocaleStringResource>>().Table.Where(r => r.LanguageId == languageId).ToList()
            .ToDictionary(r => r.ResourceName, r => r.ResourceValue);
        foreach (var resource in InstallLocaleResources.Resources)
            Assert.Equal(resource.Value, stored.GetValueOrDefault(resource.Key));
        Assert.Contains(ElasticDefaults.SystemName, services.GetRequiredService<WidgetSettings>().ActiveWidgetSystemNames);

        await plugin.UninstallAsync();
        // Settings, tasks and widgets are read through services from a new scope taken after
        // uninstall.
        services = Scope();
        settingService = services.GetRequiredService<ISettingService>();
        taskService = services.GetRequiredService<IScheduleTaskService>();

        Assert.Equal(0, await settingService.GetSettingByKeyAsync<int>("elasticsearchsettings.version"));
        foreach (var type in taskTypes)
            Assert.Null(await taskService.GetTaskByTypeAsync(type));
        var names = InstallLocaleResources.Resources.Keys.ToList();
        // Unlike the install check, this looks for the names in every language.
        Assert.False(services.GetRequiredService<IRepository<LocaleStringResource>>().Table.Any(r => names.Contains(r.ResourceName)));
        Assert.DoesNotContain(ElasticDefaults.SystemName, services.GetRequiredService<WidgetSettings>().ActiveWidgetSystemNames);
    }

    /// <summary>
    /// Walks the search provider through three states. First it is disabled, then enabled against
    /// the engine fixture's URL where the search itself fails. Last, the trial start is moved back
    /// past TestDataPlugin.TrialDays, and the message then names the licence, not the engine.
    /// </summary>
    [Fact]
    public async Task Search_provider_is_refused_when_disabled_or_after_the_trial_and_reports_the_engine_failure_within_it()
    {
        // The trial starts now, so the licence check passes and the first two refusals come from
        // the settings and the engine.
        await Scope().GetRequiredService<IElasticStateStore>().SetDateAsync(TestDataPlugin.TrialStartKey, DateTime.UtcNow);
        var plugin = await InstallAsync(settings => settings.Enabled = false);
        var disabled = await Assert.ThrowsAsync<NopException>(() => plugin.SearchProductsAsync("shirt", false));
        Assert.Contains("disabled", disabled.Message);

        // With Enabled true and the engine URL set, the call gets past both checks. The test
        // expects the engine search to fail and come back as this fixed message.
        plugin = await InstallAsync(settings => { settings.Enabled = true; settings.ServerUrls = _engineUrl; });
        var failed = await Assert.ThrowsAsync<NopException>(() => plugin.SearchProductsAsync("shirt", false));
        Assert.Equal("Elasticsearch search failed", failed.Message);

        // Puts the trial start TrialDays + 1 days back, one day past its end. Enabled and the
        // engine URL stay as saved above, so only the licence has changed.
        await Scope().GetRequiredService<IElasticStateStore>().SetDateAsync(TestDataPlugin.TrialStartKey, DateTime.UtcNow.AddDays(-TestDataPlugin.TrialDays - 1));
        plugin = Scope().GetRequiredService<ElasticSearchPlugin>();
        var expired = await Assert.ThrowsAsync<NopException>(() => plugin.SearchProductsAsync("shirt", false));
        Assert.Contains("license", expired.Message);
        // The licence status agrees with the refusal: TrialExpired for the same stored start.
        Assert.Equal(LicenseStatus.TrialExpired, await Scope().GetRequiredService<TestDataPlugin>().GetLicenseStatusAsync());
    }

    /// <summary>
    /// With a serial number and a fresh trial, renewal asks the local licence server, which
    /// refuses. The refusal must appear in GetErrors and leave the status Unregistered.
    /// </summary>
    [Fact]
    public async Task Licence_server_refuses_the_trial_renewal_and_the_licence_warning_is_added()
    {
        await InstallAsync(settings => { settings.SerialNumber = "ABCD-1234"; settings.Enabled = true; });
        var services = Scope();
        await services.GetRequiredService<IElasticStateStore>().SetDateAsync(TestDataPlugin.TrialStartKey, DateTime.UtcNow);
        var licence = services.GetRequiredService<TestDataPlugin>();

        Assert.False(await licence.RenewTrialPeriodAsync());
        Assert.Contains(licence.GetErrors(), error => error.Contains("refused"));
        Assert.Equal(LicenseStatus.Unregistered, await licence.GetLicenseStatusAsync());

        // Publishes the host's system-warning event with an empty list. The plug-in's handler
        // appends to that list, and the test looks for the text built from GetTrialPeriodEnd.
        var warnings = new SystemWarningCreatedEvent(new List<SystemWarningModel>());
        await services.GetRequiredService<IEventPublisher>().PublishAsync(warnings);
        Assert.Contains(warnings.SystemWarnings, warning => warning.Text.Contains("trial version until " + licence.GetTrialPeriodEnd()));

        // The rebuild-required flag warns while it is set and not after a completed rebuild clears it.
        foreach (var (flag, warned) in new[] { (IElasticStateStore.ValueTrue, true), (IElasticStateStore.ValueFalse, false) })
        {
            // Only the flag is stored, so the warning must show the reason as "not specified".
            // ValueTrue must add it and ValueFalse must not.
            await services.GetRequiredService<IElasticStateStore>().SetAsync(ElasticDefaults.StateRebuildRequired, flag);
            warnings = new SystemWarningCreatedEvent(new List<SystemWarningModel>());
            await services.GetRequiredService<IEventPublisher>().PublishAsync(warnings);
            Assert.Equal(warned, warnings.SystemWarnings.Any(warning => warning.Text.Contains("the index must be rebuilt (reason: not specified)")));
        }
    }

    /// <summary>
    /// Widget zones follow the settings: none while disabled, only the search notice zone with SKU
    /// and price both hidden in autocomplete, and the search box zone once price is shown. Each
    /// InstallAsync changes only what its action sets, so the third call keeps Enabled true and
    /// AutocompleteShowSku false from the second.
    /// </summary>
    [Fact]
    public async Task Widget_zones_follow_the_settings_and_the_search_notice_shows_the_relaxed_notice()
    {
        var plugin = await InstallAsync(settings => settings.Enabled = false);
        Assert.Empty(await plugin.GetWidgetZonesAsync());

        plugin = await InstallAsync(settings => { settings.Enabled = true; settings.AutocompleteShowSku = false; settings.AutocompleteShowPrice = false; });
        Assert.Equal(new[] { ElasticDefaults.SearchNoticeWidgetZone }, await plugin.GetWidgetZonesAsync());

        plugin = await InstallAsync(settings => settings.AutocompleteShowPrice = true);
        Assert.Equal(new[] { ElasticDefaults.SearchNoticeWidgetZone, ElasticDefaults.SearchBoxWidgetZone }, await plugin.GetWidgetZonesAsync());

        var services = Scope();
        // ListingContext is filled in from the same provider the component is created from. The
        // component thus sees a search page for "shirt" whose last result came from the Fuzzy
        // stage.
        var listing = services.GetRequiredService<ListingContext>();
        listing.PageType = ListingPageType.Search;
        listing.Query = "shirt";
        listing.LastResult = new EngineSearchResult { Success = true, Stage = SearchStage.Fuzzy };
        var component = ActivatorUtilities.CreateInstance<SearchNoticeViewComponent>(services);

        // Invoked for the notice zone, the component must return a view whose model is marked
        // relaxed. Its message quotes the query.
        var result = Assert.IsType<ViewViewComponentResult>(await component.InvokeAsync(ElasticDefaults.SearchNoticeWidgetZone, null));
        var model = Assert.IsType<SearchNoticeModel>(result.ViewData.Model);
        Assert.True(model.IsRelaxed);
        Assert.Equal("No exact matches for \"shirt\". Showing similar results.", model.RelaxedMessage);
    }
}
