using System;
using System.Diagnostics;
using SDL2;
using static SDL2.SDL;
using ELVIRO.Interfaces;

namespace ELVIRO;

public class FrameLimiter : IFrameLimiter
{
    // Ticks per allowed frame. Frames are due on a fixed beat: the next frame is
    // due one period after the one before was due, not one period after however
    // late that one turned up, so lag does not stretch the rate.
    readonly long _period;

    // When the running stopwatch passes this, the next frame is due.
    long _next;
    int _maxBacklog;

    /// <summary>Frames per second this limiter aims for.</summary>
    public int Fps { get; private set; }

    /// <summary>
    /// The most beats a late frame is allowed to have missed before the frames are
    /// spaced out again. 0, the default, is a plain fixed step.
    /// Three says a frame that missed three or fewer beats owes them all, and a
    /// frame that missed more is served as though it had missed only three.
    /// </summary>
    public int MaxBacklog
    {
        get { return _maxBacklog; }
        set
        {
            if (value < 0) throw new ArgumentOutOfRangeException(nameof(value), value,
                "MaxBacklog cannot be negative.");

            _maxBacklog = value;
        }
    }

    public FrameLimiter(int fps)
        : this(fps, 0)
    {
    }

    // Started when the limiter is built.
    readonly Stopwatch _sw = Stopwatch.StartNew();

    public FrameLimiter(int fps, int maxBacklog)
    {
        if (fps <= 0) throw new ArgumentOutOfRangeException(nameof(fps), fps,
            "The frame rate must be greater than 0.");

        // A rate too high is less than one tick apart, and rounds to 0, which would
        // mean TimeToRun always saying yes.
        _period = Stopwatch.Frequency / fps;
        if (_period < 1) throw new ArgumentOutOfRangeException(nameof(fps), fps,
            "The frame rate is higher than the timer can measure.");

        // Set through the property, so a negative number is caught here too.
        MaxBacklog = maxBacklog;

        Fps = fps;
        _next = _period; // the first frame is due one period in
    }

    /// <summary>
    /// Call this on every pass of the loop. Each true moves the due time on by at least one period,
    /// so no beat returns true twice.
    /// </summary>
    public bool TimeToRun()
    {
        long ticks = _sw.ElapsedTicks;
        if (ticks < _next) return false;

        // A frame that was behind owes its beats. Past MaxBacklog of them they are
        // no longer owed, or a game that stalled would serve them back-to-back;
        // the due time catches up to within the allowance instead.
        long owed = (ticks - _next) / _period; // beats this frame is behind the fixed step
        // With period 100, MaxBacklog 3, due at 1000 and now 1550, owed is 5, so the due time
        // moves to 1200 and then 1300. That leaves three back-to-back frames before the beat
        // resumes at 1600.
        if (owed > _maxBacklog)
            _next += (owed - _maxBacklog) * _period;

        _next += _period;
        return true;
    }
}
