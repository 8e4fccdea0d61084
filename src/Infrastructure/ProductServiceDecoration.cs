/*
 * Replaces the last IProductService registration with one that builds the original implementation
 * and wraps it in ElasticProductServiceDecorator, keeping the original lifetime. A private marker
 * registration turns repeated calls into no-ops.
 */
using MelveVo.Plugin.Search.Elastic.Services.Catalog;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Search.Elastic.Infrastructure;

public static class ProductServiceDecoration
{
    /// <summary>
    /// Stays null until decoration happens. It holds only the interface type when the original
    /// registration was a factory.
    /// </summary>
    public static Type? InnerImplementationType { get; private set; }

    public static void Decorate(IServiceCollection services)
    {
        Func<IServiceProvider, IProductService> innerFactory;
        // The marker is present after one successful decoration, so a second call wraps nothing
        // twice.
        if (services.Any(descriptor => descriptor.ServiceType == typeof(DecorationMarker)))
            return;

        // Takes the last registration because it is the one resolved for a single IProductService.
        // If none is found, no marker is added.
        var existing = services.LastOrDefault(descriptor => descriptor.ServiceType == typeof(IProductService));
        if (existing is null)
            return;

        services.AddSingleton<DecorationMarker>();

        if (existing.ImplementationInstance is IProductService existingSingleton)
        {
            innerFactory = _ => existingSingleton;
            InnerImplementationType = existingSingleton.GetType();
        }
        else if (existing.ImplementationFactory is { } existingFactory)
        {
            innerFactory = provider => (IProductService)existingFactory(provider);
            InnerImplementationType = typeof(IProductService);
        }
        else
        {
            // All constructor parameters come from the provider. The descriptor is removed below,
            // so this inner instance never resolves the decorator itself.
            var innerConstructor = ActivatorUtilities.CreateFactory(
                existing.ImplementationType!, Type.EmptyTypes);
            innerFactory = provider => (IProductService)innerConstructor(provider, null);
            InnerImplementationType = existing.ImplementationType;
        }
        // The inner service is passed as an explicit argument, and the decorator's other
        // parameters come from the provider.
        var decoratorFactory = ActivatorUtilities.CreateFactory(
            typeof(ElasticProductServiceDecorator), new[] { typeof(IProductService) });

        services.Remove(existing);
        // A new inner service is built each time the decorator is created, so both share
        // existing.Lifetime.
        services.Add(new ServiceDescriptor(
            typeof(IProductService),
            provider =>
            {
                var inner = innerFactory(provider);

                return (IProductService)decoratorFactory(provider, new object[] { inner });
            },
            existing.Lifetime));
    }

    private sealed class DecorationMarker
    {
    }
}
