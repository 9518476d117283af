namespace ELVIRO;

/// <summary>
/// A countdown for game logic, counted in logic ticks.
///
/// A timer ticked from <see cref="GameBase.LogicLoop"/> is advanced exactly once per
/// logic tick — independent of render frame rate.
/// </summary>
public sealed class TickTimer
{
    private int _duration;
    private int _runLength;

    /// <summary>
    /// Creates a timer. A non-zero <paramref name="duration"/> only becomes the length
    /// <see cref="Start()"/> uses; it is not started. A zero duration suits overlays
    /// whose length varies per activation, passed to <see cref="Start(int)"/> instead.
    /// </summary>
    public TickTimer(int duration = 0)
    {
        Duration = duration;
    }

    /// <summary>
    /// The length, in ticks, that <see cref="Start()"/> counts — how long the
    /// timer stays <see cref="Active"/> once started on its own. Changing it takes
    /// effect on the next start; a timer already running keeps its original length
    /// (its <see cref="Progress"/> is measured against that length).
    /// </summary>
    public int Duration
    {
        get => _duration;
        set => _duration = value >= 0
            ? value
            : throw new ArgumentOutOfRangeException(nameof(value), value, "A duration cannot be negative.");
    }

    /// <summary>Ticks left before the timer elapses; zero when it is finished or stopped.</summary>
    public int Remaining { get; private set; }

    /// <summary><c>true</c> while counting down.</summary>
    public bool Active => Remaining > 0;

    /// <summary><c>true</c> once counted down (or stopped) — the reverse of <see cref="Active"/>.</summary>
    public bool Ready => Remaining == 0;

    /// <summary>
    /// How far through the length the current (or last) run has counted, 0.0 at the
    /// start and 1.0 once elapsed — the fraction <c>1 − Remaining / length</c>, for
    /// scaling an animation that spans the whole run without re-deriving the length
    /// where <see cref="Start(int)"/> chose it.
    /// </summary>
    public float Progress => _runLength > 0 && Remaining != 0
        ? 1f - (float)Remaining / _runLength
        : 1f;

    /// <summary>Starts counting down from <see cref="Duration"/> ticks.</summary>
    public void Start() => Start(_duration);

    /// <summary>
    /// Starts counting down from <paramref name="ticks"/> ticks — for overlays whose
    /// length differs per activation. Zero is immediately <see cref="Ready"/>; a
    /// negative value throws.
    /// </summary>
    public void Start(int ticks)
    {
        if (ticks < 0)
            throw new ArgumentOutOfRangeException(nameof(ticks), ticks, "A duration cannot be negative.");
        Remaining = ticks;
        _runLength = ticks;
    }

    /// <summary>Stops counting, making the timer immediately <see cref="Ready"/>.</summary>
    public void Stop() => Remaining = 0;

    /// <summary>
    /// Counts down one tick. Returns <c>true</c> on the tick it finishes counting,
    /// and <c>false</c> while it is still counting down or already
    /// <see cref="Ready"/> (a ready timer never re-fires).
    /// </summary>
    public bool Tick()
    {
        if (Remaining == 0)
            return false;
        Remaining--;
        return Remaining == 0;
    }
}
