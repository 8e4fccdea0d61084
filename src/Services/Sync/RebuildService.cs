/*
 * Stores the state of a full Elasticsearch index rebuild as JSON in a shared state store, and
 * provides operations to start, read and cancel that rebuild. StartAsync runs under a process-wide
 * lock: it checks for a live rebuild, writes a Running state, and launches
 * RunExclusiveRebuildAsync on a thread-pool task without the caller's ExecutionContext. It then
 * waits a bounded time for that task to signal that it started. GetStateAsync returns the stored
 * state, but a Running state whose timestamp has left the RunningStateFreshness window is closed
 * as Failed, unless IsRebuildTaskRunningAsync returns something other than false. CancelAsync
 * either asks the locker to cancel the task under the rebuild lock key, or closes a stale Running
 * state as Cancelled. The JSON helpers turn missing or malformed fields into null, zero or Idle
 * instead of throwing.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Data;
using Nop.Services.Logging;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Logger;
using MelveVo.Plugin.Search.Elastic.Services.Engine;
using MelveVo.Plugin.Search.Elastic.Services.Index;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// Реализация службы полного перестроения ElasticSearch-индекса.
///
/// Состояние перестроения лежит не в памяти процесса, а в общем хранилище
/// состояния - иначе оно пропало бы при рестарте приложения либо на второй
/// ноде за балансировщиком.
/// </summary>
public partial class RebuildService : IRebuildService
{
    /// <summary>
    /// SerializeState cuts Message to this many characters on every write, so a long error text
    /// cannot grow the stored state without bound.
    /// </summary>
    private const int MaxMessageLength = 1000;
    /// <summary>
    /// NormalizeReason cuts the trimmed reason to this length before it is stored and logged.
    /// </summary>
    private const int MaxReasonLength = 300;
    private const int PageSize = 200_000;
    private const int SettingsPropertyLength = 500;
    private const int SettingsWriteAttempts = 10;
    private const int StartSettingsWriteAttempts = 10;
    private const int MaxDocStateRetentionUpdateIds = 64;
    private const int MaxRetryBatchSize = 20;

    private readonly ElasticSearchSettings _settings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IDocStateGuard _docStateGuard;
    private readonly IElasticStateStore _stateStore;
    private readonly IEngineClient _engineClient;
    private readonly IIndexManager _indexManager;
    /// <summary>
    /// Used here only through the task registered under ElasticDefaults.RebuildLockKey: CancelAsync
    /// checks and cancels it.
    /// </summary>
    private readonly ILocker _locker;
    private readonly ILogger _logger;
    private readonly IProductDocumentBuilder _documentBuilder;
    private readonly IRepository<ElasticDocState> _docStateRepository;
    private readonly IRepository<ElasticQueueItem> _queueItemRepository;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly ISyncKicker _syncKicker;

    public RebuildService(
        ElasticSearchSettings settings,
        ZENDATRALogger zendatraLogger,
        IDocStateGuard docStateGuard,
        IElasticStateStore stateStore,
        IEngineClient engineClient,
        IIndexManager indexManager,
        ILocker locker,
        ILogger logger,
        IProductDocumentBuilder documentBuilder,
        IRepository<ElasticDocState> docStateRepository,
        IRepository<ElasticQueueItem> queueItemRepository,
        IServiceScopeFactory serviceScopeFactory,
        ISyncKicker syncKicker)
    {
        _settings = settings;
        _zendatraLogger = zendatraLogger;
        _docStateGuard = docStateGuard;
        _stateStore = stateStore;
        _engineClient = engineClient;
        _indexManager = indexManager;
        _locker = locker;
        _logger = logger;
        _documentBuilder = documentBuilder;
        _docStateRepository = docStateRepository;
        _queueItemRepository = queueItemRepository;
        _serviceScopeFactory = serviceScopeFactory;
        _syncKicker = syncKicker;
    }

    // ------------------------
    // Сериализация состояния в JSON и обратно.
    // ------------------------

    private static string Truncate(string value, int maxLength)
    {
        // Null and empty strings come back unchanged. For example, a 1500-character message with
        // maxLength 1000 keeps its first 1000 characters.
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            return value;

        return value.Substring(0, maxLength);
    }

    private static string NormalizeReason(string reason)
    {
        // A null or whitespace-only reason becomes the fixed placeholder text. Other reasons are
        // trimmed first, so leading and trailing spaces do not use up the 300-character limit.
        return string.IsNullOrWhiteSpace(reason)
            ? "Без причины"
            : Truncate(reason.Trim(), MaxReasonLength);
    }

    private static string FormatDateTime(DateTime? value)
    {
        if (value == null)
            return null;

        // Converts to UTC and uses the round-trip "o" format, so GetDateTime can read the value
        // back exactly. A value of Unspecified kind is treated as local time by ToUniversalTime.
        return value.Value.ToUniversalTime()
            .ToString("o", CultureInfo.InvariantCulture);
    }

    private static string GetString(JsonElement element, string propertyName)
    {
        // A missing property or a non-string value, including JSON null, gives null instead of an
        // exception.
        if (!element.TryGetProperty(propertyName, out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    private static int GetInt(JsonElement element, string propertyName)
    {
        // A missing property, a non-number, or a number that does not fit Int32 (fractional or too
        // large) gives 0.
        if (!element.TryGetProperty(propertyName, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt32(out var number))
        {
            return 0;
        }

        return number;
    }

    private static DateTime? GetDateTime(JsonElement element, string propertyName)
    {
        var raw = GetString(element, propertyName);
        if (string.IsNullOrEmpty(raw))
            return null;

        // AssumeUniversal reads a string without an offset as UTC, and AdjustToUniversal converts
        // a string with an offset to UTC. Text that cannot be parsed gives null.
        if (!DateTime.TryParse(
                raw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var value))
        {
            return null;
        }

        return value;
    }

    private static RebuildState DeserializeState(
        string raw,
        out DateTime? lastSeenOnUtc)
    {
        // The out value is set before any return, so every early exit reports no heartbeat.
        lastSeenOnUtc = null;
        var state = new RebuildState { Status = RebuildStatus.Idle };

        // A blank stored value reads as an Idle state with no timestamps and no counters.
        if (string.IsNullOrWhiteSpace(raw))
            return state;

        try
        {
            using var document = JsonDocument.Parse(raw);
            var element = document.RootElement;
            // A JSON root that is not an object, such as an array or a bare string, also reads as
            // Idle.
            if (element.ValueKind != JsonValueKind.Object)
                return state;

            // Any stored number outside the four listed statuses falls back to Idle. For example,
            // a Status of 42 reads as Idle.
            var statusValue = (RebuildStatus)GetInt(element, "Status");
            state.Status = statusValue is RebuildStatus.Running
                or RebuildStatus.Succeeded
                or RebuildStatus.Failed
                or RebuildStatus.Cancelled
                ? statusValue
                : RebuildStatus.Idle;
            state.Reason = GetString(element, "Reason");
            state.IndexName = GetString(element, "IndexName");
            state.Total = GetInt(element, "Total");
            state.Processed = GetInt(element, "Processed");
            state.Failed = GetInt(element, "Failed");
            state.StartedOnUtc = GetDateTime(element, "StartedOnUtc");
            state.FinishedOnUtc = GetDateTime(element, "FinishedOnUtc");
            state.Message = GetString(element, "Message");
            // UpdatedOnUtc is not a RebuildState field; it is returned separately as the heartbeat
            // that IsFreshRunningState checks.
            lastSeenOnUtc = GetDateTime(element, "UpdatedOnUtc");
            return state;
        }
        catch (Exception)
        {
            // Malformed JSON throws during parsing, and this branch then returns a fresh Idle
            // state. lastSeenOnUtc stays null, because it is only set after every other field has
            // been read.
            return new RebuildState { Status = RebuildStatus.Idle };
        }
    }

    private static string SerializeState(RebuildState state)
    {
        // Every serialization stamps UpdatedOnUtc with the current time, so each stored write also
        // refreshes the heartbeat that DeserializeState reads back.
        var obj = new JsonObject
        {
            ["Status"] = (int)state.Status,
            ["Reason"] = state.Reason,
            ["IndexName"] = state.IndexName,
            ["Total"] = state.Total,
            ["Processed"] = state.Processed,
            ["Failed"] = state.Failed,
            ["StartedOnUtc"] = FormatDateTime(state.StartedOnUtc),
            ["FinishedOnUtc"] = FormatDateTime(state.FinishedOnUtc),
            ["UpdatedOnUtc"] = FormatDateTime(DateTime.UtcNow),
            ["Message"] = Truncate(state.Message, MaxMessageLength)
        };

        return obj.ToJsonString();
    }

    /// <summary>
    /// Состояние "Выполняется" считается живым, пока его последняя отметка
    /// времени (или время старта) не старше допустимого окна.
    /// </summary>
    private static bool IsFreshRunningState(RebuildState state, DateTime? lastSeenOnUtc)
    {
        // Only a Running state can be fresh; any other status, or a null state, returns false.
        if (state == null || state.Status != RebuildStatus.Running)
            return false;

        // Uses the last heartbeat if there is one, otherwise the start time. With neither, the
        // Running state counts as stale.
        var reference = lastSeenOnUtc ?? state.StartedOnUtc;
        if (reference == null)
            return false;

        var age = DateTime.UtcNow - reference.Value;
        // The window applies both ways: a mark older than RunningStateFreshness, or dated further
        // than that into the future (for example from clock skew between nodes), counts as stale.
        return age <= RunningStateFreshness && age >= -RunningStateFreshness;
    }

    // ------------------------
    // Публичные методы
    // ------------------------

    /// <summary>
    /// Запускает перестроение в фоне. Если перестроение уже идет - предупреждает
    /// в лог и возвращает false, чтобы кнопка не стартовала второй процесс поверх
    /// первого.
    ///
    /// Есть окно гонки между проверкой состояния и записью:
    /// второй администратор или двойной клик за это время мог уже успеть
    /// перевести состояние в running. Защищаемся маленьким семафором процесса
    /// вокруг всей последовательности - проверка, запись состояния и фоновый запуск.
    /// </summary>
    public async Task<bool> StartAsync(string reason)
    {
        // Waits with no timeout or cancellation token. The finally block releases the lock on
        // every path, including the early return false.
        await StartLock.WaitAsync();
        try
        {
            if (await IsRunningAsync())
            {
                await DebugAsync("Перестроение уже выполняется - повторный запуск пропущен");
                return false;
            }

            // The reason is normalized once, so the stored state, the log line and the background
            // run all get the same text.
            reason = NormalizeReason(reason);
            // Сначала переводим состояние в running.
            await SetStateAsync(new RebuildState
            {
                Status = RebuildStatus.Running,
                Reason = reason,
                StartedOnUtc = DateTime.UtcNow,
                Message = "Старт задачи перестроения"
            });
            await DebugAsync("Перестроение запущено. Причина: " + reason);

            var serviceScopeFactory = _serviceScopeFactory;
            // RunContinuationsAsynchronously keeps the background task from running StartAsync's
            // continuation inline when it sets the result. A result of false means the background
            // run reported that it did not start.
            var startedSignal = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Фоновая задача не должна наследовать ExecutionContext запроса.
            if (ExecutionContext.IsFlowSuppressed())
            {
                // Calling SuppressFlow while flow is already suppressed throws
                // InvalidOperationException, so this branch starts the task directly.
                _ = Task.Run(async () =>
                    await RunExclusiveRebuildAsync(
                        startedSignal,
                        reason,
                        serviceScopeFactory));
            }
            else
            {
                // Task.Run captures no context inside this block, and disposing the handle
                // restores the flow for the rest of StartAsync.
                using (ExecutionContext.SuppressFlow())
                {
                    _ = Task.Run(async () =>
                        await RunExclusiveRebuildAsync(
                            startedSignal,
                            reason,
                            serviceScopeFactory));
                }
            }

            // If the StartConfirmationTimeout delay finishes first, the start counts as
            // unconfirmed.
            var notStarted = await Task.WhenAny(
                startedSignal.Task,
                Task.Delay(StartConfirmationTimeout)) != startedSignal.Task;
            // If the signal wins the race, its value decides: false also counts as not started.
            if (!notStarted)
                notStarted = !await startedSignal.Task;

            if (notStarted)
            {
                await DebugAsync(
                    "Фоновый запуск перестроения не подтвержден - повторите позже");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any exception from the check, the state write or the launch is logged and reported
            // to the caller as false, not rethrown.
            await _logger.ErrorAsync(
                "Ошибка запуска перестроения: " + ex.Message, ex);
            return false;
        }
        finally
        {
            StartLock.Release();
        }
    }

    /// <summary>
    /// Возвращает текущее состояние перестроения. Зависшее состояние
    /// "Выполняется", для которого задача уже не работает, переводится в Failed.
    /// </summary>
    public async Task<RebuildState> GetStateAsync()
    {
        try
        {
            var (state, lastSeenOnUtc) = await ReadStateAsync();
            // A state that is not Running, or a Running state with a fresh heartbeat, is returned
            // exactly as read.
            var isActual = state.Status != RebuildStatus.Running
                || IsFreshRunningState(state, lastSeenOnUtc);
            if (!isActual)
            {
                var taskRunning = await IsRebuildTaskRunningAsync();
                // Both true and null keep the state as it is; only an explicit false marks it as
                // stale.
                isActual = taskRunning != false;
            }

            if (isActual)
                return state;

            // A stale Running state is closed as Failed, and the state returned by
            // FinishStaleStateAsync is what the caller sees.
            return await FinishStaleStateAsync(RebuildStatus.Failed);
        }
        catch (Exception ex)
        {
            await DebugAsync("Ошибка чтения состояния перестроения: " + ex.Message);
            // Read errors are logged at debug level, and the caller gets an Idle state instead of
            // an exception.
            return new RebuildState { Status = RebuildStatus.Idle };
        }
    }

    /// <summary>
    /// Отменяет выполняющееся перестроение либо сбрасывает зависшее состояние.
    /// </summary>
    public async Task CancelAsync()
    {
        try
        {
            // If the locker reports a task under the rebuild key, cancellation goes through the
            // locker with RebuildLockExpiration, and the stored state is not changed here.
            if (await _locker.IsTaskRunningAsync(ElasticDefaults.RebuildLockKey))
            {
                await _locker.CancelTaskAsync(ElasticDefaults.RebuildLockKey, RebuildLockExpiration);
                await DebugAsync("Запрошена отмена перестроения");
                return;
            }

            var (state, lastSeenOnUtc) = await ReadStateAsync();
            // Idle and finished states have nothing to cancel or reset.
            if (state.Status != RebuildStatus.Running)
                return;

            // A Running state with a fresh heartbeat, when the locker sees no task, is left alone.
            // The log says how many whole minutes without updates must pass before it can be
            // reset.
            if (IsFreshRunningState(state, lastSeenOnUtc))
            {
                await DebugAsync(
                    "Перестроение выполняется на другом узле - отмена невозможна. Состояние будет сброшено через "
                    + RunningStateFreshness.TotalMinutes.ToString("0", CultureInfo.InvariantCulture)
                    + " мин. без обновлений");
                return;
            }

            // Only a stale Running state reaches this point, and it is closed as Cancelled instead
            // of Failed.
            await FinishStaleStateAsync(RebuildStatus.Cancelled);
        }
        catch (Exception ex)
        {
            // Errors from the locker or the state store are logged and not rethrown, so the caller
            // cannot tell whether the cancel took effect.
            await _logger.ErrorAsync(
                "Ошибка отмены перестроения: " + ex.Message, ex);
        }
    }
}
