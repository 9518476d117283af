namespace ELVIRO;

// A speed-run clock: time the current lap, remember the last lap, and keep a best. It draws
// nothing; the caller advances it and stops advancing when the run stops.
public sealed class LapTimer
{
    /// <summary>Seconds accumulated so far in the lap being driven.</summary>
    public float Current { get; private set; }

    /// <summary>The last completed lap, or -1 if none has been recorded.</summary>
    public float Last { get; private set; } = -1f;

    /// <summary>
    /// The best lap recorded, or -1 if none has been recorded. Set by
    /// <see cref="CompleteLap"/> or through <see cref="SeedBest"/>.
    /// </summary>
    public float Best { get; private set; } = -1f;

    /// <summary>Laps folded into <see cref="Last"/> and <see cref="Best"/> this run.</summary>
    public int LapCount { get; private set; }

    /// <summary>
    /// Adds elapsed time. A finished run stops accruing because the caller stops advancing (or
    /// resets the timer outright). Non-positive input is ignored.
    /// </summary>
    public void Advance(float deltaSeconds)
    {
        if (deltaSeconds > 0f)
            Current += deltaSeconds;
    }

    /// <summary>
    /// Starts a new lap at zero. The lap just completed becomes <see cref="Last"/> and, if it
    /// beats the previous best, the new best. Returns true when this lap set a new best.
    /// </summary>
    public bool CompleteLap()
    {
        Last = Current;
        bool newBest = Best < 0f || Current < Best;
        if (newBest)
            Best = Current;
        Current = 0f;
        LapCount++;
        return newBest;
    }

    /// <summary>
    /// Gives the timer a best to measure against without starting it. Ignored when it is
    /// negative or worse than the current best.
    /// </summary>
    public void SeedBest(float seconds)
    {
        if (seconds >= 0f && (Best < 0f || seconds < Best))
            Best = seconds;
    }

    /// <summary>Clears the current lap, the last and best laps, and the lap count.</summary>
    public void Reset()
    {
        Current = 0f;
        Last = -1f;
        Best = -1f;
        LapCount = 0;
    }

    /// <summary>
    /// Renders <paramref name="seconds"/> as "M:SS.t" with the minutes component unpadded, so a
    /// short lap reads "0:34.2" and a long one "12:04.8". Negative input clamps to zero.
    /// </summary>
    public static string Format(float seconds)
    {
        if (seconds < 0f)
            seconds = 0f;
        seconds = MathF.Round(seconds, 1);
        int minutes = (int)(seconds / 60f);
        float remainder = seconds - minutes * 60f;
        return minutes + ":" + remainder.ToString("00.0");
    }
}
