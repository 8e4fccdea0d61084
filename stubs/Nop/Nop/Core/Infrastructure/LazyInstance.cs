// Stand-in for nopCommerce: written from how the plug-in calls it.
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

/// <summary>Resolves the service from the container on first use; registered for <see cref="Lazy{T}"/>.</summary>
public class LazyInstance<T> : Lazy<T>
{
    public LazyInstance(IServiceProvider serviceProvider) : base(serviceProvider.GetRequiredService<T>)
    {
    }
}
