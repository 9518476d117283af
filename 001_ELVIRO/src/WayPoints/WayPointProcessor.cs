using System;
using System.Diagnostics;
using System.Linq;
using ELVIRO.Interfaces;

namespace ELVIRO;

/// <summary>
/// Helper class to process a sprite along a route by way of waypoints.
/// </summary>
public class WayPointProcessor : IWayPointProcessor
{
    private readonly Stopwatch _wayPointTimer = new();
    private WayPoint[] _wayPoints = Array.Empty<WayPoint>();
    private int _currentWayPoint;
    private int _currentWaypointWait;
    private double _distToWaypoint;
    private bool _completed;

    /// <summary>
    /// Raised whenever the target sprite reaches a waypoint.
    /// </summary>
    public event EventHandler? OnWaypointReached;

    /// <summary>
    /// Raised (along with the above) whenever all defined waypoints have been followed.
    /// </summary>
    public event EventHandler? OnWaypointsCompleted;

    /// <summary>
    /// Gets the distance to the next waypoint. This can be any number between 0 and some large number
    /// representing how far away we are from the waypoint. You can use this to adjust velocity as needed in the Update method.
    /// </summary>
    public double DistanceToWaypoint => _distToWaypoint;

    /// <summary>
    /// Gets or sets a value indicating whether the processor should jump back to the
    /// first waypoint once the last one has been reached.
    /// </summary>
    public bool WaypointRepeat { get; set; }

    /// <summary>
    /// Updates the specified sprite, advancing it toward its current waypoint.
    /// </summary>
    /// <param name="sprite">The sprite to update.</param>
    public void Update(IWayPointSprite sprite)
    {
        if (_wayPoints.Length == 0)
            return;

        if (_completed)
            return;

        // Direction and distance are recomputed on every call, even while waiting. A call that
        // reaches a waypoint doesn't also move.
        if (PerformFollowWaypoint(sprite))
            return;

        // The wait is the StartDelay of the waypoint just reached, timed from the moment it was
        // reached.
        if (_wayPointTimer.ElapsedMilliseconds >= _currentWaypointWait)
        {
            MoveSpriteTowardsWaypoint(sprite);
        }
    }

    /// <summary>
    /// Sets the waypoints that the target sprite should follow.
    /// </summary>
    /// <param name="wayPoints">An array of waypoints in the order to visit them.</param>
    public void SetWaypoints(WayPoint[] wayPoints)
    {
        // Null means no waypoints. The timer restarts with a wait of 0, so movement starts at
        // once.
        _wayPoints = wayPoints ?? Array.Empty<WayPoint>();
        _currentWayPoint = 0;
        _currentWaypointWait = 0;
        _distToWaypoint = 0;
        _completed = false;
        _wayPointTimer.Restart();
    }

    /// <summary>
    /// Gets the waypoint at the given index (using <see cref="Enumerable.ElementAt{TSource}(System.Collections.Generic.IEnumerable{TSource}, int)"/>).
    /// </summary>
    public WayPoint GetWaypoint(int waypointIndex)
    {
        // Throws ArgumentOutOfRangeException for an index outside the array.
        return _wayPoints.ElementAt(waypointIndex);
    }

    /// <summary>
    /// Goes to the last waypoint in the set and stops there.
    /// </summary>
    public void GoToLastWaypoint()
    {
        if (_wayPoints.Length == 0)
            return;
        // The timer isn't restarted; with a wait of 0, the sprite heads there on the next Update.
        _currentWayPoint = _wayPoints.Length - 1;
        _currentWaypointWait = 0;
        _completed = false;
    }

    private void CalcDistanceToWaypoint(IWayPointSprite sprite)
    {
        if (_currentWayPoint >= _wayPoints.Length)
            return;

        var dx = (double)(sprite.LocationX - _wayPoints[_currentWayPoint].X);
        var dy = (double)(sprite.LocationY - _wayPoints[_currentWayPoint].Y);

        _distToWaypoint = Math.Sqrt((dx * dx) + (dy * dy));
    }

    private void MoveSpriteTowardsWaypoint(IWayPointSprite sprite)
    {
        sprite.SetLocation(
            sprite.LocationX + (float)Math.Cos(sprite.CurrentDirection) * sprite.Velocity,
            sprite.LocationY - (float)Math.Sin(sprite.CurrentDirection) * sprite.Velocity
        );
    }

    private bool PerformFollowWaypoint(IWayPointSprite sprite)
    {
        CalcDistanceToWaypoint(sprite);
        if (_currentWayPoint >= _wayPoints.Length)
            return false;
        int waypointX = _wayPoints[_currentWayPoint].X;
        int waypointY = _wayPoints[_currentWayPoint].Y;

        // y is flipped because screen y grows downward: a waypoint straight right gives 0, and one
        // straight above gives π/2.
        double radians = Math.Atan2(sprite.LocationY - waypointY, waypointX - sprite.LocationX);
        sprite.SetDirection(radians, true);
        return CheckForNextWaypoint(sprite);
    }

    private bool CheckForNextWaypoint(IWayPointSprite sprite)
    {
        // Snaps once the waypoint is within one step, so the sprite never overshoots; a velocity
        // of 0 snaps only at distance 0.
        if (_distToWaypoint > Math.Abs(sprite.Velocity))
            return false;

        WayPoint currentWaypoint = _wayPoints[_currentWayPoint];

        sprite.SetLocation(currentWaypoint.X, currentWaypoint.Y);
        _distToWaypoint = 0;
        _wayPointTimer.Restart();
        _currentWaypointWait = currentWaypoint.StartDelay;

        bool setsComplete = false;

        _currentWayPoint++;
        if (_currentWayPoint >= _wayPoints.Length)
        {
            setsComplete = true;
            if (WaypointRepeat)
            {
                _currentWayPoint = 0;
            }
            else
            {
                // Without repeat, the index stays on the last waypoint, and Update does nothing
                // more until SetWaypoints or GoToLastWaypoint is called.
                _currentWayPoint = _wayPoints.Length - 1;
                _completed = true;
            }
        }

        // Reached fires before completed; the sender is the sprite.
        OnWaypointReached?.Invoke(sprite, EventArgs.Empty);
        if (setsComplete)
            OnWaypointsCompleted?.Invoke(sprite, EventArgs.Empty);
        return true;
    }
}
