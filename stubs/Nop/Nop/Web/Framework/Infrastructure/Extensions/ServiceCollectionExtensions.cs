// Stand-in for nopCommerce: written from how the plug-in calls it.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Stores;

namespace Nop.Web.Framework.Infrastructure.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the store's services: data access over the "Nop" connection string, events, settings
    /// (each loaded <see cref="ISettings"/> class too), logging, encryption and files under the content root.
    /// </summary>
    public static IServiceCollection AddNopServices(this IServiceCollection services, IConfiguration configuration, string contentRoot)
    {
        services.AddHttpContextAccessor();
        services.AddSingleton(new DataSettings { ConnectionString = configuration.GetConnectionString("Nop") });
        services.AddSingleton<INopFileProvider>(new NopFileProvider(contentRoot));
        // nopCommerce keeps this key in its security settings in the database, while this stub
        // reads it from the configuration's EncryptionKey entry.
        services.AddSingleton<IEncryptionService>(new EncryptionService(configuration["EncryptionKey"] ?? string.Empty));
        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddSingleton<IStaticCacheManager, MemoryStaticCacheManager>();
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<ILogger, DefaultLogger>();
        services.AddSingleton<AppSettings>();
        services.AddScoped<IWorkContext, WorkContext>();
        services.AddScoped<IStoreContext, StoreContext>();
        services.AddScoped<IWebHelper, WebHelper>();
        services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<IStoreMappingService, StoreMappingService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IAclService, AclService>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<ICategoryService, CategoryService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddSingleton<ILocker, MemoryLocker>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IPluginService, PluginService>();
        services.AddSingleton<IStaticCacheManager, MemoryStaticCacheManager>();
        services.AddTransient(typeof(Lazy<>), typeof(LazyInstance<>));

        var settingsTypes = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
            .SelectMany(NameCompatibilityManager.GetLoadableTypes)
            .Where(t => typeof(ISettings).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
        foreach (var type in settingsTypes)
            services.AddScoped(type, provider => provider.GetRequiredService<ISettingService>().LoadSetting(type));

        return services;
    }

    /// <summary>
    /// Registers every <see cref="IConsumer{T}"/> class of the loaded assemblies, once for each event it handles,
    /// so that the event publisher hands it the events.
    /// </summary>
    public static IServiceCollection AddConsumers(this IServiceCollection services)
    {
        var consumerTypes = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
            .SelectMany(NameCompatibilityManager.GetLoadableTypes)
            .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition);
        foreach (var type in consumerTypes)
            foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, type);

        return services;
    }
}
