// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Services.Logging;

/// <summary>The store's log.</summary>
public interface ILogger
{
    Task InformationAsync(string message, Exception exception = null);

    Task WarningAsync(string message, Exception exception = null);

    Task ErrorAsync(string message, Exception exception = null);
}
