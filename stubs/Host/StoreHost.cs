// Stand-in for the store's start: it joins the plug-in to the host as the store does (startup registrations,
// event consumers, the plug-in as widget and search provider, its controllers and run-time compiled views,
// install at first start or update, the task scheduler) and maps the admin area, the storefront and the licence server.
using System.Text.Json;
using MelveVo.Plugin.Search.Elastic;
using MelveVo.Plugin.Search.Elastic.Infrastructure;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Catalog;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace Host;

public static class StoreHost
{
    private const string InstalledPluginsKey = "host.installedplugins";

    /// <summary>The plug-in's descriptor, read from the plugin.json beside its assembly.</summary>
    public static PluginDescriptor Descriptor { get; } = JsonSerializer.Deserialize<PluginDescriptor>(
        File.ReadAllText(Path.Combine(PluginFolder, "plugin.json")));

    private static string PluginFolder => Path.GetDirectoryName(typeof(ElasticSearchPlugin).Assembly.Location);

    public static IServiceCollection AddStore(this IServiceCollection services, IConfiguration configuration, string contentRoot)
    {
        services.TryAddSingleton(configuration);
        services.AddNopServices(configuration, contentRoot);
        services.AddControllersWithViews()
            .AddApplicationPart(typeof(ElasticSearchPlugin).Assembly)
            .AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PluginViewsFileProvider(PluginFolder)));
        services.AddScoped<StoreWidgets>();
        services.AddSingleton<ScheduleTaskRunner>();
        services.AddHostedService(provider => provider.GetRequiredService<ScheduleTaskRunner>());

        // The plug-in's startup runs after the store's registrations, as its decorator expects.
        new NopStartup().ConfigureServices(services, configuration);

        // The event consumers of the store and the plug-in, found by scanning for IConsumer<> as the store does.
        services.AddConsumers();

        services.AddScoped(provider =>
        {
            var plugin = ActivatorUtilities.CreateInstance<ElasticSearchPlugin>(provider);
            plugin.PluginDescriptor = Descriptor;
            return plugin;
        });
        services.AddScoped<IWidgetPlugin>(provider => provider.GetRequiredService<ElasticSearchPlugin>());
        services.AddScoped<ISearchProvider>(provider =>
            provider.GetRequiredService<CatalogSettings>().ActiveSearchProviderSystemName == Descriptor.SystemName
                ? provider.GetRequiredService<ElasticSearchPlugin>()
                : null);

        return services;
    }

    /// <summary>
    /// The store's own installation (one published English language and one store, when there are none), then the
    /// plug-in's install the first time the store starts with it, or its update when its plugin.json names another version.
    /// </summary>
    public static async Task InstallPluginsAsync(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        var languages = scope.ServiceProvider.GetRequiredService<IRepository<Language>>();
        if (!languages.Table.Any())
            await languages.InsertAsync(new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", Published = true, DisplayOrder = 1 });
        var stores = scope.ServiceProvider.GetRequiredService<IRepository<Store>>();
        if (!stores.Table.Any())
            await stores.InsertAsync(new Store { Name = "Store", Url = scope.ServiceProvider.GetRequiredService<IConfiguration>()["Urls"] + "/", DefaultLanguageId = languages.Table.First().Id });

        var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
        var plugins = await InstalledPluginsAsync(settingService);
        var plugin = scope.ServiceProvider.GetRequiredService<ElasticSearchPlugin>();
        if (!plugins.TryGetValue(Descriptor.SystemName, out var version))
            await plugin.InstallAsync();
        else if (version != Descriptor.Version)
            await plugin.UpdateAsync(version, Descriptor.Version);
        else
            return;

        plugins[Descriptor.SystemName] = Descriptor.Version;
        await SaveInstalledPluginsAsync(settingService, plugins);
    }

    /// <summary>The plug-in's uninstall from the store's plug-in list: its own uninstall, its migrations down, and off the installed list.</summary>
    public static async Task UninstallPluginAsync(IServiceProvider services)
    {
        var settingService = services.GetRequiredService<ISettingService>();
        await services.GetRequiredService<ElasticSearchPlugin>().UninstallAsync();
        MigrationManager.ApplyDownMigrations(services.GetRequiredService<DataSettings>().ConnectionString, typeof(ElasticSearchPlugin).Assembly);

        var plugins = await InstalledPluginsAsync(settingService);
        plugins.Remove(Descriptor.SystemName);
        await SaveInstalledPluginsAsync(settingService, plugins);
    }

    /// <summary>The installed plug-ins by system name, with the version each was installed or last updated at.</summary>
    private static async Task<Dictionary<string, string>> InstalledPluginsAsync(ISettingService settingService) =>
        (await settingService.GetSettingByKeyAsync(InstalledPluginsKey, string.Empty)).Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(entry => entry.Split(':')).ToDictionary(entry => entry[0], entry => entry.ElementAtOrDefault(1));

    private static Task SaveInstalledPluginsAsync(ISettingService settingService, Dictionary<string, string> plugins) =>
        settingService.SetSettingAsync(InstalledPluginsKey, string.Join(",", plugins.Select(plugin => plugin.Key + ":" + plugin.Value)));

    public static void MapStore(this WebApplication app)
    {
        app.MapControllerRoute("areas", "{area:exists}/{controller}/{action=Index}/{id?}");
        app.MapControllerRoute("default", "{controller=Catalog}/{action=Search}/{id?}");
        app.MapLicenceServer();
    }

    /// <summary>Serves the plug-in's output folder under ~/Plugins/{system name}/, where its views are looked for.</summary>
    private class PluginViewsFileProvider(string folder) : IFileProvider
    {
        private readonly PhysicalFileProvider _files = new(folder);
        private readonly string _prefix = "/Plugins/" + Descriptor.SystemName;

        private string Map(string path) => path.StartsWith(_prefix + "/", StringComparison.OrdinalIgnoreCase) ? path[_prefix.Length..] : null;

        public IFileInfo GetFileInfo(string subpath) =>
            Map(subpath) is { } path ? _files.GetFileInfo(path) : new NotFoundFileInfo(subpath);

        public IDirectoryContents GetDirectoryContents(string subpath) =>
            Map(subpath + "/") is { } path ? _files.GetDirectoryContents(path) : NotFoundDirectoryContents.Singleton;

        public IChangeToken Watch(string filter) => NullChangeToken.Singleton;
    }
}
