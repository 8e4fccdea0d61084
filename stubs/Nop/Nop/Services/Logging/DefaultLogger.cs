// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Data;

namespace Nop.Services.Logging;

/// <summary>Writes log entries to the Log table.</summary>
public class DefaultLogger : ILogger
{
    private readonly IRepository<Log> _logRepository;

    public DefaultLogger(IRepository<Log> logRepository)
    {
        _logRepository = logRepository;
    }

    private Task InsertLogAsync(LogLevel level, string message, Exception exception) =>
        _logRepository.InsertAsync(new Log
        {
            LogLevelId = (int)level,
            ShortMessage = message,
            FullMessage = exception?.ToString() ?? string.Empty,
            CreatedOnUtc = DateTime.UtcNow
        }, false);

    public Task InformationAsync(string message, Exception exception = null) => InsertLogAsync(LogLevel.Information, message, exception);

    public Task WarningAsync(string message, Exception exception = null) => InsertLogAsync(LogLevel.Warning, message, exception);

    /// <summary>
    /// The customer is ignored here; nopCommerce's logger stores it with the request's IP address
    /// and page URL.
    /// </summary>
    public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) => InsertLogAsync(LogLevel.Error, message, exception);
}
