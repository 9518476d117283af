namespace LastLaunch;

using System;
using System.Collections.Generic;
using System.Drawing;
using ELVIRO;

/// <summary>
/// <para>
/// Routes across the plant for the sentinels, found by a breadth-first search over
/// the level's tiles. A walker's route goes up and down ladders and along floors, and in
/// climb mode it can also drop off ledges. The drone's route goes round the blocking
/// machinery instead of through it.
/// </para>
/// <para>
/// For a walker, a node is a cell it can stand in. Its feet and head cells must be open and
/// there must be something under its feet. A cell also counts as a node when its feet and
/// head cells are open and a ladder is in one of them.
/// </para>
/// </summary>
public sealed class SentinelNav
{
    /// <summary>At most this many nodes in one search; past it the search is cut short.</summary>
    public const int MaxNodes = 5000;

    /// <summary>The most a step off a ledge drops, in tiles.</summary>
    public const int MaxDrop = 24;

    private readonly Room _room;
    private readonly int _w;
    private readonly int _h;
    /// <summary>
    /// Per-cell search records, reused by every search. A cell's cost and parent count only when
    /// its stamp equals the current search number, so the arrays are never cleared.
    /// </summary>
    private readonly int[] _cameFrom;
    private readonly int[] _cost;
    private readonly int[] _stamp;
    private int _search;

    public SentinelNav(Room room)
    {
        _room = room;
        _w = room.Map.MapWidth;
        _h = room.Map.MapHeight;
        _cameFrom = new int[_w * _h];
        _cost = new int[_w * _h];
        _stamp = new int[_w * _h];
    }

    public int Width => _w;
    public int Height => _h;

    private bool Inside(int c, int r) => c >= 0 && r >= 0 && c < _w && r < _h;

    /// <summary>Off the map counts as solid, like <see cref="BaseTileMap.IsSolidAtTile"/>.</summary>
    private bool Solid(int c, int r) => !Inside(c, r) || _room.Map.IsSolidAtTile(c, r);

    /// <summary>
    /// Lava counts as closed, the same as solid, so no route enters it.
    /// </summary>
    private bool Open(int c, int r) =>
        Inside(c, r) && !_room.Map.IsSolidAtTile(c, r) && !_room.Lava.At(c, r);

    /// <summary>
    /// Something solid is under the feet at (c, r). Below the map counts as a floor; off the
    /// sides or the top does not.
    /// </summary>
    private bool Support(int c, int r) => !Inside(c, r) ? r >= _h : (_room.Map.GetFlagsAtTile(c, r) & (TileFlags.OneWay | TileFlags.Solid)) != 0;

    /// <summary>A walker could stand with its feet on (c, r).</summary>
    public bool Standable(int c, int r) => Open(c, r) && Open(c, r - 1) && Support(c, r + 1);

    /// <summary>Feet and head cells are open and a ladder is in one of them.</summary>
    private bool OnLadder(int c, int r) =>
        Open(c, r) && Open(c, r - 1) && (_room.IsLadder(c, r) || _room.IsLadder(c, r - 1));

    /// <summary>A walker could stand with its feet on (c, r): a floor, or in a ladder.</summary>
    public bool WalkerNode(int c, int r) => Standable(c, r) || OnLadder(c, r);

    /// <summary>
    /// <para>
    /// Finds the route for something that stands or climbs, from <paramref name="from"/> to
    /// <paramref name="to"/>. Both are feet cells. Without <paramref name="climbAndDrop"/>,
    /// the route only walks sideways along floors. With it, the route can also climb ladders
    /// and drop off ledges, landing on the first floor up to <see cref="MaxDrop"/> tiles down.
    /// </para>
    /// <para>
    /// If <paramref name="to"/> is reachable, returns the route to it. If not, returns the
    /// route to the reachable node that came closest. <paramref name="reached"/> tells which
    /// case happened.
    /// </para>
    /// </summary>
    public List<Point> WalkPath(Point from, Point to, bool climbAndDrop, int maxCost, out bool reached)
    {
        // Mode 1 walks along floors only; mode 2 also climbs ladders and drops off ledges.
        return Search(from, to, maxCost, climbAndDrop ? 2 : 1, out reached);
    }

    /// <summary>A route for the drone: any open cell is somewhere it can be.</summary>
    public List<Point> FlyPath(Point from, Point to, int maxCost, out bool reached)
    {
        return Search(from, to, maxCost, 0, out reached);
    }

    private List<Point> Search(Point from, Point to, int maxCost, int mode /* 0 fly, 1 walk, 2 climb*/, out bool reached)
    {
        reached = false;
        var route = new List<Point>();
        // A start that is not a node gives an empty route with reached false.
        var start = mode == 0 ? Open(from.X, from.Y) : WalkerNode(from.X, from.Y);
        if (!start)
        {
            return route;
        }

        // A new search number makes every cell count as unvisited at once.
        _search++;
        var queue = new Queue<int>();
        // Cells are indexed row by row. On a map 40 wide, (3, 2) is 2 * 40 + 3 = 83.
        var origin = from.Y * _w + from.X;
        var target = to.Y * _w + to.X;
        _stamp[origin] = _search;
        _cost[origin] = 0;
        _cameFrom[origin] = -1;
        queue.Enqueue(origin);
        var best = origin;
        var bestDistance = Distance(from, to);
        var nodes = 0;
        var step = new List<(Point P, int Gain)>(6);
        // The node limit counts cells taken off the queue, not cells added to it.
        while (queue.Count > 0 && nodes < MaxNodes)
        {
            // The queue is first in, first out, so cells come off in order of steps taken. Cost
            // does not set the order; it only stops expansion.
            var n = queue.Dequeue();
            nodes++;
            // The target is checked when it comes off the queue, so it counts against the node
            // limit.
            if (n == target)
            {
                best = n;
                reached = true;
                break;
            }

            var p = new Point(n % _w, n / _w);
            var d = Distance(p, to);
            // Only a strictly closer cell replaces the best, so on a tie the cell found first, in
            // fewer steps, is kept.
            if (d < bestDistance)
            {
                bestDistance = d;
                best = n;
            }

            // A cell at or past the cost limit can still be the best, but it is not expanded. The
            // final step may go past the limit by its gain.
            if (_cost[n] >= maxCost)
            {
                continue;
            }

            step.Clear();
            Neighbours(p, mode, step);
            foreach (var (q, gain) in step)
            {
                var qi = q.Y * _w + q.X;
                // The first visit wins. A cell is marked when it is queued, so it is never queued
                // twice.
                if (_stamp[qi] == _search)
                {
                    continue;
                }

                _stamp[qi] = _search;
                _cost[qi] = _cost[n] + gain;
                _cameFrom[qi] = n;
                queue.Enqueue(qi);
            }
        }

        // Walks back through the parents to the origin, whose parent is -1. The route always
        // includes the start cell.
        for (var at = best; at >= 0; at = _cameFrom[at])
        {
            route.Add(new Point(at % _w, at / _w));
        }

        route.Reverse();
        return route;
    }

    /// <summary>
    /// Rows weigh double. (0, 0) to (3, 2) is 3 + 2 * 2 = 7.
    /// </summary>
    private static int Distance(Point a, Point b) => Math.Abs(a.X - b.X) + (Math.Abs(a.Y - b.Y) * 2);

    private void Neighbours(Point p, int mode /* 0 fly, 1 walk, 2 climb*/, List<(Point P, int Gain)> into)
    {
        var c = p.X;
        var r = p.Y;
        if (mode == 0)
        {
            if (Open(c + 1, r))
            {
                into.Add((new Point(c + 1, r), 1));
            }

            if (Open(c - 1, r))
            {
                into.Add((new Point(c - 1, r), 1));
            }

            if (Open(c, r - 1))
            {
                into.Add((new Point(c, r - 1), 1));
            }

            if (Open(c, r + 1))
            {
                into.Add((new Point(c, r + 1), 1));
            }

            return;
        }

        var stand = Standable(c, r);

        // sideways along a floor; in climb mode, also off a ledge with no floor ahead, down to
        // the first floor below it
        foreach (var side in new[] { 1, -1 })
        {
            var aside = c + side;
            // Stepping sideways needs a floor here and a floor there. A walker hanging in a ladder
            // cannot step sideways off it.
            if (stand && Standable(aside, r))
            {
                into.Add((new Point(aside, r), 1));
                continue;
            }

            // A drop needs a floor under the walker now, open feet and head cells beside it, and
            // nothing to stand on beside it.
            if (mode != 2 || !stand || !Open(aside, r) || !Open(aside, r - 1) || Support(aside, r + 1))
            {
                continue;
            }

            // over the edge, down to where it lands
            for (var drop = r + 1; drop <= r + MaxDrop && Open(aside, drop); drop++)
            {
                if (Standable(aside, drop))
                {
                    // Longer falls cost more: a landing 5 rows down costs 1 + 5 / 2 = 3.
                    into.Add((new Point(aside, drop), 1 + ((drop - r) / 2)));
                    break;
                }
            }
        }

        if (mode != 2)
        {
            return;
        }

        // up a ladder, onto more ladder or a floor
        if (OnLadder(c, r) && (OnLadder(c, r - 1) || Standable(c, r - 1)))
        {
            into.Add((new Point(c, r - 1), 1));
        }

        // down a ladder below, from a ladder or a floor
        if ((OnLadder(c, r) || stand) && OnLadder(c, r + 1) && _room.IsLadder(c, r + 1))
        {
            into.Add((new Point(c, r + 1), 1));
        }
    }
}
