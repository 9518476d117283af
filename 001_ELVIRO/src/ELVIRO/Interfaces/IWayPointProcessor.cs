/*
 * Declares a contract that is given a waypoint array, is updated with a sprite, and exposes events
 * for a reached waypoint and for completed waypoints.
 */
using System;

namespace ELVIRO.Interfaces
{
    public interface IWayPointProcessor
    {
        double DistanceToWaypoint { get; }
        
        bool WaypointRepeat { get; set; }

        event EventHandler OnWaypointReached;
        event EventHandler OnWaypointsCompleted;

        WayPoint GetWaypoint(int waypointIndex);

        void GoToLastWaypoint();

        void SetWaypoints(WayPoint[] wayPoints);

        void Update(IWayPointSprite sprite);
    }
}
