/*
 * Stores a reconcile backoff as the text "level|timestamp" and turns the level into a wait.
 * FormatCursor clamps the level to 0–1000 and writes the timestamp in round-trip form. Parse
 * reverses this, giving level 0 and no timestamp for blank text, and level 0 for a level it cannot
 * read.
 */
using System.Globalization;

namespace MelveVo.Plugin.Search.Elastic;

internal static class FullReconcileState
{
    private const int MaxLevel = 1000;
    private static readonly TimeSpan InitialBackoff = TimeSpan.FromMinutes(5);   // initial backoff
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(6);    // cap


    public static string FormatCursor(int level, DateTime timestamp) =>
        Math.Clamp(level, 0, MaxLevel).ToString(CultureInfo.InvariantCulture)
        + '|'
        + timestamp.ToString("O", CultureInfo.InvariantCulture);


    public static (int level, DateTime? timestamp) Parse(string? cursor)
    {
        if (string.IsNullOrWhiteSpace(cursor))
            return (0, null);

        var separator = cursor.IndexOf('|');

        var levelText = separator < 0 ? cursor : cursor[..separator];

        // Only digits are accepted, so a sign or any other text gives level 0.
        if (!int.TryParse(
               levelText.Trim(),
               NumberStyles.None,
               CultureInfo.InvariantCulture,
               out var level))
            level = 0;

        DateTime? timestamp = null;
        if (separator >= 0)
        {
            if (DateTime.TryParse(
                    cursor[(separator + 1)..].Trim(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal
                  | DateTimeStyles.AssumeUniversal,
                    out var parsed))
                timestamp = parsed;
        }

        return (Math.Min(level, MaxLevel), timestamp);
    }



    public static TimeSpan ToInterval(int level)
    {
        if (level <= 0)
            return TimeSpan.Zero;

        // Level 1 waits 5 minutes and each further level doubles it (level 3: 20 minutes); from
        // level 8 (640 minutes) the 6-hour cap applies.
        var shift = Math.Min(level - 1, 16);
        return TimeSpan.FromTicks(Math.Min(InitialBackoff.Ticks << shift, MaxBackoff.Ticks));
    }
}
