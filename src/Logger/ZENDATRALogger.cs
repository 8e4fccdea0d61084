using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Search.Elastic.Logger;

/// <summary>
/// Specialized logger for diagnosing Elasticsearch connectivity issues.
/// Writes to <pluginSystemName>_debug.txt in the NopCommerce Logs folder.
/// When showDebugInfo is false, LogMessageAsync writes nothing.
/// </summary>
public class ZENDATRALogger
{
    private const long MaxLogFileSizeBytes = 10 * 1024 * 1024; // 10 MB

    private readonly bool _enabled;
    private static string? _logFilePath;

    private static readonly SemaphoreSlim _writeLock = new(1, 1);

    public ZENDATRALogger(bool showDebugInfo = false)
    {
        _enabled = showDebugInfo;
    }

    private static string ResolveLogFilePath()
    {
        if (_logFilePath is not null)
            return _logFilePath;

        var logName = PluginLog.SystemName.Replace("ZENDATRA.Search.", "");

        if (logName.Length == 0)
            logName = "es";

        var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();

        _logFilePath = fileProvider.MapPath($"~/Logs/{logName}_debug.txt");
        
        return _logFilePath;
    }

    /// <summary>
    /// Appends a timestamped line to the debug log file asynchronously.
    /// Silently swallows I/O errors to avoid disrupting the calling search flow.
    /// No-op when <c>showDebugInfo</c> is false.
    /// </summary>
    public async Task LogMessageAsync(string message)
    {
        try
        {
            if (!_enabled)
                return;

            message = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}]{Environment.NewLine}{message}";

            await _writeLock.WaitAsync();

            try
            {
                var file = new FileInfo(ResolveLogFilePath());

                if (file.Exists && file.Length > MaxLogFileSizeBytes)
                    file.Delete();

                file.Directory.Create();
                await using var fs = new FileStream(file.FullName, FileMode.Append, FileAccess.Write, FileShare.Read);
                await using var sw = new StreamWriter(fs);

                await sw.WriteLineAsync(message);
            }
            finally
            {
                _writeLock.Release();
            }
        }
        catch
        {
            // Silently ignore file I/O errors: never disrupt the search flow
        }
    }

    /// <summary>
    /// Deletes the current debug log file so that a fresh test cycle starts clean.
    /// Silently ignores I/O errors.
    /// </summary>
    public void ClearLogFile()
    {
        _writeLock.Wait();

        try
        {
            var file = new FileInfo(ResolveLogFilePath());

            if (file.Exists)
                file.Delete();
        }
        catch
        {
            // Silently ignore file I/O errors
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Returns the absolute path of the debug log file.
    /// </summary>
    public string GetLogFilePath()
        => ResolveLogFilePath();

    /// <summary>
    /// Reads the debug log file into a byte array asynchronously,
    /// or returns <c>null</c> when the file does not exist.
    /// </summary>
    public async Task<byte[]?> ReadAllBytesAsync()
    {
        await _writeLock.WaitAsync();

        try
        {
            var path = ResolveLogFilePath();

            if (!File.Exists(path))
                return null;

            return await File.ReadAllBytesAsync(path);
        }
        catch
        {
            return null;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private static readonly Dictionary<string, string> Texts = new()
    {
        ["Index.StatsService.Core.CacheClearError"] = "Stats: clearing the stats cache failed: ",
        ["Index.StatsService.Core.LogSuffix"] = ": ",
        ["Index.StatsService.Core.IsTaskActiveError"] = "Stats: the rebuild check failed: ",
        ["Index.StatsService.Core.Applied"] = "Stats: {0} row(s) computed; {1} inserted, {2} updated, {3} deleted.",
        ["Index.StatsService.Core.PushDeferred"] = "Stats: push of {0} product(s) deferred while a rebuild runs or the index is not serving",
        ["Index.StatsService.Core.PushDeferredFull"] = " (full push).",
        ["Index.StatsService.Core.PushDeferredDelta"] = ".",
        ["Index.StatsService.Core.PushForgetError"] = "Stats: forgetting the doc-state of missing products failed: ",
        ["Index.StatsService.Core.PushSummary"] = "Stats: pushed {0} product(s){1}; {2} missing in the index and queued, {3} failed, {4} kept pending.",
        ["Index.StatsService.Core.PushSummaryFull"] = " (full push)",
        ["Index.StatsService.Core.PushFailed"] = "Stats: {0} product(s) could not be updated in the index: {1}",
        ["Index.StatsService.Core.Summary"] = "Stats: refreshed in {0} s; {1} unit(s) sold of {2} product(s), {3} rated product(s), rating mean {4}, per store {5}, ready {6}, {7} product(s) changed.",
        ["Index.StatsService.Core.SkippedLocked"] = "Stats: refresh skipped, another refresh is running.",
        ["Index.StatsService.Core.Cancelled"] = "Stats: refresh cancelled.",
        ["Index.StatsService.Core.Error"] = "Stats: refresh failed: ",
        ["Index.StatsService.Core.ReadyReadError"] = "Stats: reading the readiness flag failed",
        ["Index.StatsService.Core.MeanReadError"] = "Stats: reading the rating mean failed",
        ["Index.StatsService.Core.LoadError"] = "Stats: loading the stats rows failed"
    };

    /// <summary>
    /// Returns the message text for the given key, with the placeholders its caller formats;
    /// an unknown key is returned as it is.
    /// </summary>
    public string Text(string key)
        => Texts.TryGetValue(key, out var text) ? text : key;
}
