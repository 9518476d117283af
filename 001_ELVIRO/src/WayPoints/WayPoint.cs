using ELVIRO.Interfaces;

namespace ELVIRO;

/// <summary>
/// A single waypoint in a sprite's journey along a route.
/// </summary>
public class WayPoint : IWayPoint
{
    /// <summary>Horizontal target location.</summary>
    public int X { get; }
    /// <summary>Vertical target location.</summary>
    public int Y { get; }
    /// <summary>Milliseconds to wait after reaching this waypoint before beginning
    ///         moving towards the next waypoint.</summary>
    public int StartDelay { get; set; }

    /// <summary>Creates a waypoint at <c>(x, y)</c>, waiting <paramref name="startDelay"/> milliseconds after it instead of moving on at once.</summary>
    public WayPoint(int x, int y, int startDelay)
    {
        X = x;
        Y = y;
        // StartDelay stays settable. The processor reads it only when this waypoint is reached, so
        // a change made before then takes effect.
        StartDelay = startDelay;
    }
}
