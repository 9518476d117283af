namespace LastLaunch;

// The game runs on a fixed 60 ticks a second. Anything the player is shown
// as a duration goes through this rather than being derived locally, so
// every clock on screen counts the same way.
public static class GameTime
{
    public const int TicksPerSecond = 60;

    // Seconds into ticks. Rounded, never truncated: 1.5 seconds must be 90
    // ticks and not 89, however the float happens to land, and more than zero
    // (a zero-tick timer fires the same frame it is set, before a player has
    // seen it move).
    public static int Ticks(float seconds) => Math.Max(1, (int)Math.Round(seconds * TicksPerSecond));

    // Ticks rendered as minutes and seconds, e.g. 3600 -> "1:00". This is the
    // one formatter every screen uses, so no two clocks can read differently
    // from one another.
    public static string Clock(long ticks)
    {
        // Negative ticks read as 0:00, and integer division drops any partial second, so 119 ticks
        // shows 0:01.
        var total = Math.Max(0, ticks) / TicksPerSecond;
        var hours = total / 3600;
        // Minutes wrap at 60 because hours carry them: 3725 seconds reads 1:02:05.
        var minutes = total / 60 % 60;
        var seconds = total % 60;
        // 0:59, 12:34, or 1:02:59 once a run goes past an hour.
        return hours > 0 ? $"{hours}:{minutes:00}:{seconds:00}" : $"{minutes}:{seconds:00}";
    }
}
