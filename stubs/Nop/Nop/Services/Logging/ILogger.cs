// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.Customers;

namespace Nop.Services.Logging;

/// <summary>The store's log.</summary>
public interface ILogger
{
    Task InformationAsync(string message, Exception exception = null);

    Task WarningAsync(string message, Exception exception = null);

    Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
}
