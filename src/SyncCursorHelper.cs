using System.Globalization;

namespace MelveVo.Plugin.Search.Elastic;

internal static class FullReconcileState
{
    private const int MaxOffset = 1000;
    private static readonly TimeSpan InitialBackoff = TimeSpan.FromMinutes(5);   // initial backoff
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(6);    // cap


    public static string FormatCursor(int offset, DateTime timestamp) =>
        Math.Clamp(offset, 0, MaxOffset).ToString(CultureInfo.InvariantCulture)
        + '|'
        + timestamp.ToString("O", CultureInfo.InvariantCulture);


    public static (int offset, DateTime? timestamp) Parse(string? cursor)
    {
        if (string.IsNullOrWhiteSpace(cursor))
            return (0, null);

        var bar = cursor.IndexOf('|');

        var left = bar < 0 ? cursor : cursor[..bar];

        if (!int.TryParse(
               left.Trim(),
               NumberStyles.None,
               CultureInfo.InvariantCulture,
               out var offset))
            offset = 0;

        DateTime? timestamp = null;
        if (bar >= 0)
        {
            if (DateTime.TryParse(
                    cursor[(bar + 1)..].Trim(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal
                  | DateTimeStyles.AssumeUniversal,
                    out var parsed))
                timestamp = parsed;
        }

        return (Math.Min(offset, MaxOffset), timestamp);
    }



    public static TimeSpan ToInterval(int attempt)
    {
        if (attempt <= 0)
            return TimeSpan.Zero;

        var p = Math.Min(attempt - 1, 16);
        return TimeSpan.FromTicks(Math.Min(InitialBackoff.Ticks << p, MaxBackoff.Ticks));
    }
}
