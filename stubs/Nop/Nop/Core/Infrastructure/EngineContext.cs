// Stand-in for nopCommerce: written from how the plug-in calls it.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

/// <summary>Gives code outside dependency injection access to the host's services.</summary>
public class EngineContext
{
    public static EngineContext Current { get; set; } = new();

    /// <summary>The host's root service provider.</summary>
    public IServiceProvider ServiceProvider { get; set; }

    /// <summary>Resolves from the current request's scope when there is one, else from the root.</summary>
    public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

    public object Resolve(Type type)
    {
        var provider = ServiceProvider?.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? ServiceProvider;
        return provider.GetRequiredService(type);
    }
}
