using System.Collections.Generic;

namespace ELVIRO;

/// <summary>
/// Which phase the game is in, and for how many frames.
/// </summary>
public sealed class PhaseMachine<TPhase> where TPhase : struct
{
    /// <summary>Where the machine starts.</summary>
    public PhaseMachine(TPhase initial) => Current = initial;

    /// <summary>The phase currently running.</summary>
    public TPhase Current { get; private set; }

    /// <summary>Frames spent in <see cref="Current"/>.</summary>
    public int Ticks { get; private set; }

    /// <summary>Whether <paramref name="phase"/> is the current phase.</summary>
    public bool Is(TPhase phase) => EqualityComparer<TPhase>.Default.Equals(Current, phase);

    /// <summary>Moves on to <paramref name="phase"/>, forgetting the frames spent before.</summary>
    public void Set(TPhase phase)
    {
        Current = phase;

        Ticks = 0;
    }

    /// <summary>Counts a frame spent in <see cref="Current"/>; says how many so far.</summary>
    public int Tick() => ++Ticks;
}
