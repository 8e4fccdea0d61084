/*
 * Counts request outcomes per second over a rolling 30-second window and trips into a blocking
 * state when failures reach the threshold and are not outnumbered by successes. Callers ask
 * AllowRequest before each search call, then report the outcome with RecordSuccess, RecordFailure
 * or RecordCancelled, and those reports drive the Closed, Open and HalfOpen states. After the open
 * period one caller at a time gets a trial request. A successful trial closes the breaker and a
 * failed one reopens it. All state is guarded by one lock, and a volatile read of the state gives
 * a lock-free fast path while closed.
 */
namespace MelveVo.Plugin.Search.Elastic.Services.Engine;

public class CircuitBreaker
{
    // Constants for configuring the circuit breaker
    public const int FailureThreshold = 5;
    public const int WindowSeconds = 30;
    public const int OpenSeconds = 30;

    private readonly object _lock = new();

    // Circuit state constants
    private const int Closed = 0;
    private const int Open = 1;
    private const int HalfOpen = 2;
    /// <summary>
    /// Environment.TickCount64 counts milliseconds, so this is the open period in milliseconds.
    /// </summary>
    private const long OpenPeriodMs = OpenSeconds * 1000L;

    private int _state = Closed;
    private long _openedAtTicks;
    /// <summary>
    /// Time the current trial request was handed out; another trial is allowed only once this claim
    /// is a full open period old.
    /// </summary>
    private long _halfOpenClaimTicks;
    private DateTime? _openedUtc;

    // Ring buffer of per-second failure and success counts
    private readonly long[] _slotSeconds = new long[WindowSeconds];
    private readonly int[] _failures = new int[WindowSeconds];
    private readonly int[] _successes = new int[WindowSeconds];

    private void Record(long now, bool failure)
    {
        long sec = now / 1000;
        int slot = (int)(sec % WindowSeconds);
        // Seconds 30 apart share a slot, so a slot stamped with an older second has stale counts,
        // which are cleared first; for example, now = 65 400 ms gives second 65 and slot 5,
        // reusing the slot of second 35.
        if (_slotSeconds[slot] != sec) { _slotSeconds[slot] = sec; _failures[slot] = 0; _successes[slot] = 0; }
        if (failure) _failures[slot]++; else _successes[slot]++;
    }

    private void GetCounts(long now, out int failures, out int successes)
    {
        long nowSec = now / 1000;
        failures = 0; successes = 0;
        // Only slots stamped within the last 30 seconds are summed, so stale slots drop out
        // without being cleared.
        for (int i = 0; i < WindowSeconds; i++)
            if (nowSec - _slotSeconds[i] < WindowSeconds) { failures += _failures[i]; successes += _successes[i]; }
    }

    private void OpenNow(long now)
    {
        Volatile.Write(ref _state, Open);   // Memory_Barrier + write state
        _openedAtTicks = now;
        _openedUtc = DateTime.UtcNow;
    }

    private void ResetToClosed()
    {
        Volatile.Write(ref _state, Closed);
        _openedUtc = null;
        Array.Clear(_slotSeconds);
        Array.Clear(_failures);
        Array.Clear(_successes);
    }

    /// <summary>Whether requests are currently blocked.</summary>
    public bool IsOpen
    {
        get
        {
            // Lock-free fast path for the common closed case; other states are rechecked under the
            // lock.
            if (Volatile.Read(ref _state) == Closed)
                return false;
            lock (_lock)
            {
                long now = Environment.TickCount64;
                if (_state == Open)
                    return now - _openedAtTicks < OpenPeriodMs;
                if (_state == HalfOpen)
                    return now - _halfOpenClaimTicks < OpenPeriodMs;
                return false;
            }
        }
    }

    /// <summary>Failures recorded in the 30-second window.</summary>
    public int RecentFailures
    {
        get
        {
            int failures;
            lock (_lock) { GetCounts(Environment.TickCount64, out failures, out _); }
            return failures;
        }
    }

    /// <summary>Timestamp UTC when CB opened (null when closed).</summary>
    public DateTime? OpenedUtc { get { lock (_lock) return _openedUtc; } }

    /// <summary>Whether a request may go: refused while open, half-open after the open period.</summary>
    public bool AllowRequest()
    {
        if (Volatile.Read(ref _state) == Closed)
            return true;
        lock (_lock)
        {
            long now = Environment.TickCount64;
            switch (_state)
            {
                case Open:
                    if (now - _openedAtTicks < OpenPeriodMs)
                        return false;
                    // The first caller after the open period becomes the single trial request;
                    // concurrent callers then see HalfOpen and are refused.
                    Volatile.Write(ref _state, HalfOpen);
                    _halfOpenClaimTicks = now;  // OpenElapsedExpired -> CircuitHalfOpen
                    return true;
                case HalfOpen:
                    // If a trial is never reported, a new one is allowed once the old claim
                    // expires.
                    if (now - _halfOpenClaimTicks < OpenPeriodMs)
                        return false;
                    _halfOpenClaimTicks = now;  // TryClaimHalfOpen
                    return true;
                default:
                    return true;   // Closed
            }
        }
    }

    public void RecordSuccess()
    {
        lock (_lock)
        {
            switch (_state)
            {
                case HalfOpen:
                    // Clearing the window here means failures from before the trip no longer count
                    // toward reopening.
                    ResetToClosed();   // CloseAfterHalfOpenSuccess
                    break;
                case Closed:
                    Record(Environment.TickCount64, false);
                    break;
                // Open: late success - window unchanged
            }
        }
    }

    public void RecordFailure()
    {
        lock (_lock)
        {
            long now = Environment.TickCount64;
            switch (_state)
            {
                case HalfOpen:
                    OpenNow(now);   // HalfOpenProbeFailed -> CircuitOpen
                    break;
                case Closed:
                    Record(now, true);
                    GetCounts(now, out int failures, out int successes);
                    // Failures must reach the threshold and be at least as many as successes: 5
                    // failures and 4 successes open it, 5 failures and 6 successes do not.
                    if (failures >= FailureThreshold && failures >= successes) OpenNow(now);
                    break;
                    // Open: late failure - noop
            }
        }
    }

    public void RecordCancelled()
    {
        lock (_lock)
        {
            if (_state != HalfOpen)
                return;
            Volatile.Write(ref _state, Open);
            // Back-dating the open time by exactly one period lets the next AllowRequest call hand
            // out a new trial at once.
            _openedAtTicks = Environment.TickCount64 - OpenPeriodMs;
        }
    }

    /// <summary>Resets the breaker to closed.</summary>
    public void Reset()
    {
        lock (_lock)
        {
            ResetToClosed();
        }
    }
}
