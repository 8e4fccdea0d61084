using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using LinqToDB.Internal.Linq;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;
using Nop.Services.Logging;
using static LinqToDB.DataExtensions;
using static LinqToDB.LinqExtensions;

namespace MelveVo.Plugin.Search.Elastic.Services.Query;

/// <summary>
/// Accumulates zero result searches in memory and flushes the rollup to the database in the background.
/// </summary>
public class ZeroResultLog : IZeroResultLog
{
    #region Constants

    private static readonly TimeSpan RetentionInterval = TimeSpan.FromDays(1);
    private static readonly TimeSpan WarningInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(30);

    private const int MaxQueryLength = 400;

    #endregion

    #region Static fields

    private static ZeroResultCollector _collector = new();

    private static long _lastMaintenanceUtcTicks;
    private static int _maintenanceRunning;
    private static long _lastWarningUtcTicks;
    private static long _lastFlushUtcTicks;
    private static int _flushRunning;

    #endregion

    #region Nested types

    private sealed class Entry
    {
        private readonly string _query;
        private readonly int _storeId;
        private readonly int _languageId;

        private int _count;
        private long _lastSearchedOnUtcTicks;

        public Entry(string query, int storeId, int languageId)
        {
            _query = query;
            _storeId = storeId;
            _languageId = languageId;
        }

        public string Query => _query;

        public int StoreId => _storeId;

        public int LanguageId => _languageId;

        public int Count => Volatile.Read(ref _count);

        public DateTime LastSearchedOnUtc => new(Interlocked.Read(ref _lastSearchedOnUtcTicks), DateTimeKind.Utc);

        public void Add(int count, long ticks)
        {
            Interlocked.Add(ref _count, count);

            var current = Interlocked.Read(ref _lastSearchedOnUtcTicks);
            while (current < ticks)
            {
                var observed = Interlocked.CompareExchange(ref _lastSearchedOnUtcTicks, ticks, current);
                if (observed == current)
                    break;

                current = observed;
            }
        }
    }

    private sealed class ZeroResultCollector
    {
        private readonly ConcurrentDictionary<string, Entry> _pending = new(StringComparer.Ordinal);

        private int _pendingCount;

        public ConcurrentDictionary<string, Entry> Pending => _pending;

        public bool ReachedLimit => Volatile.Read(ref _pendingCount) >= ElasticDefaults.ZeroResultBufferLimit;

        public void RegisterNewKey()
        {
            Interlocked.Increment(ref _pendingCount);
        }
    }

    #endregion

    #region Static members

    /// <summary>
    /// Trims the query text to the maximum supported length.
    /// </summary>
    /// <param name="query">Search query text.</param>
    /// <returns>Shortened query text.</returns>
    private static string TrimQuery(string? query)
    {
        var text = (query ?? string.Empty).Trim();
        if (text.Length <= MaxQueryLength)
            return text;

        var length = char.IsHighSurrogate(text[MaxQueryLength - 1])
            ? MaxQueryLength - 1
            : MaxQueryLength;

        return text[..length].TrimEnd();
    }

    private static void MergeEntry(ZeroResultCollector collector, string query, int storeId, int languageId,
        int count, long ticks)
    {
        var key = storeId.ToString(CultureInfo.InvariantCulture) + "|" +
                  languageId.ToString(CultureInfo.InvariantCulture) + "|" + query;

        if (!collector.Pending.TryGetValue(key, out var entry))
        {
            if (collector.ReachedLimit)
                return;

            var newEntry = new Entry(query, storeId, languageId);
            entry = collector.Pending.GetOrAdd(key, newEntry);
            if (ReferenceEquals(entry, newEntry))
                collector.RegisterNewKey();
        }

        entry.Add(count, ticks);
    }

    /// <summary>
    /// Puts unwritten entries back in the pending buffer when a flush fails part-way through.
    /// </summary>
    /// <param name="entries">All entries of the current flush.</param>
    /// <param name="startIndex">First index that was not written.</param>
    private static void RequeueFrom(IList<Entry> entries, int startIndex)
    {
        var collector = Volatile.Read(ref _collector);
        for (var i = startIndex; i < entries.Count; i++)
        {
            var entry = entries[i];
            MergeEntry(collector, entry.Query, entry.StoreId, entry.LanguageId, entry.Count, entry.LastSearchedOnUtc.Ticks);
        }
    }

    /// <summary>
    /// Flushes the buffer inside a new service scope.
    /// </summary>
    /// <param name="serviceScopeFactory">Factory creating the scope for the flush.</param>
    private static async Task FlushInScopeAsync(IServiceScopeFactory serviceScopeFactory)
    {
        try
        {
            await using var scope = serviceScopeFactory.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<IZeroResultLog>().FlushAsync(CancellationToken.None);
        }
        catch
        {
            // A background flush must never surface an unobserved failure.
        }
    }

    #endregion

    #region Fields

    private readonly IRepository<ElasticZeroResult> _zeroResultRepository;
    private readonly ILogger _logger;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly ElasticSearchSettings _elasticSearchSettings;
    private readonly IServiceScopeFactory _serviceScopeFactory;

    #endregion

    #region Ctor

    /// <summary>
    /// Initializes a new instance of the <see cref="ZeroResultLog"/> class.
    /// </summary>
    /// <param name="elasticSearchSettings">Provides configuration options for Elasticsearch search functionality.</param>
    /// <param name="zendatraLogger">Logger used to report errors.</param>
    /// <param name="logger">Nop logger used to report errors.</param>
    /// <param name="zeroResultRepository">Repository providing access to zero result entities.</param>
    /// <param name="serviceScopeFactory">Factory creating scoped services for background flushes.</param>
    public ZeroResultLog(ElasticSearchSettings elasticSearchSettings,
        ZENDATRALogger zendatraLogger,
        ILogger logger,
        IRepository<ElasticZeroResult> zeroResultRepository, IServiceScopeFactory serviceScopeFactory)
    {
        _elasticSearchSettings = elasticSearchSettings;
        _zendatraLogger = zendatraLogger;
        _logger = logger;
        _zeroResultRepository = zeroResultRepository;
        _serviceScopeFactory = serviceScopeFactory;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Deletes stale rows and keeps the zero result table below five thousand, at most once a day.
    /// </summary>
    /// <returns>A task that completes when cleanup has finished.</returns>
    private async Task DeleteOldZeroResultsAsync()
    {
        var now = DateTime.UtcNow.Ticks;

        var lastMaintenanceUtcTicks = Interlocked.Read(ref _lastMaintenanceUtcTicks);
        if (lastMaintenanceUtcTicks > 0 && now - lastMaintenanceUtcTicks < RetentionInterval.Ticks)
            return;

        if (Interlocked.CompareExchange(ref _maintenanceRunning, 1, 0) != 0)
            return;

        try
        {
            Interlocked.Exchange(ref _lastMaintenanceUtcTicks, now);

            var cutoffUtc = new DateTime(now, DateTimeKind.Utc).AddDays(-ElasticDefaults.ZeroResultRetentionDays);

            var deletedCount = await _zeroResultRepository.DeleteAsync(row => row.LastSearchedOnUtc < cutoffUtc);

            var firstRowOverLimit = await _zeroResultRepository.Table
                .OrderByDescending(row => row.Count)
                .ThenByDescending(row => row.LastSearchedOnUtc)
                .ThenByDescending(row => row.Id)
                .Skip(ElasticDefaults.ZeroResultMaxRows)
                .Select(row => new { row.Id, row.Count, row.LastSearchedOnUtc })
                .FirstOrDefaultAsync();

            var forcedDeleted = 0;

            if (firstRowOverLimit is not null)
            {
                var count = firstRowOverLimit.Count;
                var lastSearchedOnUtc = firstRowOverLimit.LastSearchedOnUtc;
                var id = firstRowOverLimit.Id;

                forcedDeleted = await _zeroResultRepository.DeleteAsync(
                    row => row.Count < count ||
                           (row.Count == count &&
                            (row.LastSearchedOnUtc < lastSearchedOnUtc ||
                             (row.LastSearchedOnUtc == lastSearchedOnUtc && row.Id <= id))));
            }

            await LogMessageAsync("Deleted " + deletedCount +
                                  " zero result records older than " + ElasticDefaults.ZeroResultRetentionDays +
                                  " days and additionally " + forcedDeleted +
                                  " rows to keep the table below " + ElasticDefaults.ZeroResultMaxRows + ".");
        }
        catch (Exception exception)
        {
            await LogExceptionAsync("Unable to delete old zero search results", exception);
        }
        finally
        {
            Interlocked.Exchange(ref _maintenanceRunning, 0);
        }
    }

    /// <summary>
    /// Logs details about a failure.
    /// </summary>
    /// <param name="message">A description of the failure.</param>
    /// <param name="exception">The exception associated with the failure, if available.</param>
    private async Task LogExceptionAsync(string message, Exception? exception)
    {
        try
        {
            await LogMessageAsync($"{message} - {exception?.ToString()}");

            var now = DateTime.UtcNow.Ticks;

            var lastWarningUtcTicks = Interlocked.Read(ref _lastWarningUtcTicks);
            if (lastWarningUtcTicks > 0 && now - lastWarningUtcTicks < WarningInterval.Ticks)
                return;

            Interlocked.Exchange(ref _lastWarningUtcTicks, now);
            await _logger.WarningAsync(
                $"Unable to write zero search results. {message}. {exception?.Message}",
                exception);
        }
        catch
        {
            // Logging must never disturb a search request or the maintenance task.
        }
    }

    private async Task LogMessageAsync(string message)
    {
        if (!_elasticSearchSettings.showDebugInfo)
            return;

        await _zendatraLogger.LogMessageAsync("ZeroResultLog: " + message);
    }

    /// <summary>
    /// Returns a table query that can be used for a direct update statement.
    /// </summary>
    /// <returns>Queryable zero result table.</returns>
    private IQueryable<ElasticZeroResult> GetUpdatableTable()
    {
        var table = _zeroResultRepository.Table;
        if (table is IExpressionQuery query && query.DataContext != null)
            return query.DataContext.GetTable<ElasticZeroResult>();

        return table;
    }

    /// <summary>
    /// Adds the pending rollup to an existing row.
    /// </summary>
    /// <param name="entry">Pending rollup row.</param>
    /// <returns>Number of updated rows; zero when no row exists yet.</returns>
    private async Task<int> TryUpdateAsync(Entry entry)
    {
        var query = entry.Query;
        var storeId = entry.StoreId;
        var languageId = entry.LanguageId;

        var id = await _zeroResultRepository.Table
            .Where(row => row.Query == query && row.StoreId == storeId && row.LanguageId == languageId)
            .OrderBy(row => row.Id)
            .Select(row => row.Id)
            .FirstOrDefaultAsync();

        if (id == 0)
            return 0;

        var count = entry.Count;
        var lastSearchedOnUtc = entry.LastSearchedOnUtc;

        return await GetUpdatableTable()
            .Where(row => row.Id == id)
            .Set(row => row.Count, row => row.Count + count)
            .Set(row => row.LastSearchedOnUtc, row => row.LastSearchedOnUtc > lastSearchedOnUtc
                ? row.LastSearchedOnUtc
                : lastSearchedOnUtc)
            .UpdateAsync();
    }

    /// <summary>
    /// Writes one pending rollup row with an explicit increment.
    /// </summary>
    /// <param name="entry">Pending rollup row.</param>
    private async Task WriteAsync(Entry entry)
    {
        if (await TryUpdateAsync(entry) > 0)
            return;

        try
        {
            await _zeroResultRepository.InsertAsync(new ElasticZeroResult
            {
                Query = entry.Query,
                StoreId = entry.StoreId,
                LanguageId = entry.LanguageId,
                Count = entry.Count,
                LastSearchedOnUtc = entry.LastSearchedOnUtc
            }, false);
        }
        catch (Exception)
        {
            // Another writer may have inserted the row meanwhile; update it instead.
            if (await TryUpdateAsync(entry) == 0)
                throw;
        }
    }

    /// <summary>
    /// Starts a background flush when the flush interval has passed and no flush is running.
    /// </summary>
    /// <param name="ticks">Current UTC time in ticks.</param>
    private void ScheduleFlush(long ticks)
    {
        var lastFlushUtcTicks = Interlocked.Read(ref _lastFlushUtcTicks);
        if (ticks - lastFlushUtcTicks < FlushInterval.Ticks || Volatile.Read(ref _flushRunning) != 0)
            return;

        if (Interlocked.CompareExchange(ref _lastFlushUtcTicks, ticks, lastFlushUtcTicks) != lastFlushUtcTicks)
            return;

        var serviceScopeFactory = _serviceScopeFactory;
        if (serviceScopeFactory == null)
            return;

        if (ExecutionContext.IsFlowSuppressed())
        {
            Task.Run(() => FlushInScopeAsync(serviceScopeFactory));
            return;
        }

        using (ExecutionContext.SuppressFlow())
        {
            Task.Run(() => FlushInScopeAsync(serviceScopeFactory));
        }
    }

    #endregion

    #region IZeroResultLog

    /// <summary>
    /// Adds or updates the search query in the zero result buffer without using the request database transaction.
    /// </summary>
    /// <param name="query">Search query text.</param>
    /// <param name="storeId">Identifier of the store.</param>
    /// <param name="languageId">Identifier of the language.</param>
    public void Record(string query, int storeId, int languageId)
    {
        try
        {
            query = TrimQuery(query);
            if (query.Length == 0)
                return;

            var ticks = DateTime.UtcNow.Ticks;
            var collector = Volatile.Read(ref _collector);

            MergeEntry(collector, query, storeId, languageId, 1, ticks);

            ScheduleFlush(ticks);
        }
        catch
        {
            // Zero result statistics are a side effect and never break a search.
        }
    }

    /// <summary>
    /// Writes the currently buffered entries to the database in one short background transaction.
    /// </summary>
    /// <param name="cancellationToken">Token used to stop waiting for repository operations.</param>
    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        if (Interlocked.CompareExchange(ref _flushRunning, 1, 0) != 0)
            return;

        try
        {
            Interlocked.Exchange(ref _lastFlushUtcTicks, DateTime.UtcNow.Ticks);

            var oldCollector = Interlocked.Exchange(ref _collector, new ZeroResultCollector());
            var entries = oldCollector.Pending.Values
                .Where(entry => entry.Count > 0)
                .ToList();

            var written = 0;

            // Suppress an ambient transaction for the writes so that the repository operations do not enlist in
            // the caller's transaction; the async flow option keeps the suppression across awaits.
            using (new System.Transactions.TransactionScope(
                System.Transactions.TransactionScopeOption.Suppress,
                System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
            {
                for (var i = 0; i < entries.Count; i++)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        RequeueFrom(entries, i);
                        return;
                    }

                    try
                    {
                        await WriteAsync(entries[i]);
                        written++;
                    }
                    catch (Exception exception)
                    {
                        RequeueFrom(entries, i);
                        await LogExceptionAsync("Unable to flush zero search results", exception);
                        return;
                    }
                }

                if (!cancellationToken.IsCancellationRequested)
                    await DeleteOldZeroResultsAsync();
            }

            if (written > 0)
            {
                await LogMessageAsync("Flush reported: " + written + " entries.");
            }
        }
        catch (Exception exception)
        {
            await LogExceptionAsync("Unable to flush zero search results", exception);
        }
        finally
        {
            Interlocked.Exchange(ref _flushRunning, 0);
        }
    }

    #endregion
}
