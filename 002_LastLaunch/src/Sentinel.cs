namespace LastLaunch;

using System;
using System.Collections.Generic;
using System.Drawing;
using ELVIRO;
using SDL2;

/// <summary>
/// One of the machines' sentinels. It can see Wren from a distance. Once it sees her, it
/// chases, and it gives up only after <see cref="LoseAfter"/> ticks pass without seeing her.
///
/// Chasing uses real pathing, not point-chasing. <see cref="SentinelNav"/> works out a
/// route round the plant's blocks. A walker follows that route on foot and can climb ladders
/// and drop off ledges. A drone flies the route.
/// </summary>
public sealed class Sentinel : IWorldDrawable
{
    private static readonly SDL.SDL_Color Outline = Palette.Ink;
    private static readonly SDL.SDL_Color Shell = ELVIRO.SDLColors.FromRgb(88, 96, 116);
    private static readonly SDL.SDL_Color HunterShell = ELVIRO.SDLColors.FromRgb(120, 92, 70);
    private static readonly SDL.SDL_Color Eye = ELVIRO.SDLColors.FromRgb(240, 60, 50);
    private static readonly SDL.SDL_Color CalmEye = ELVIRO.SDLColors.FromRgb(255, 180, 60);
    /// <summary>
    /// Shared by every sentinel and keyed by kind. Whatever Load returns is kept, so each kind's
    /// sheet is loaded once.
    /// </summary>
    private static readonly Dictionary<SentinelKind, (nint Texture, Size Size)> Art = new();

    private const float Gravity = 0.2f;
    private const float MaxFall = 4f;
    /// <summary>
    /// All three are counted in Update ticks. LoseAfter is 300 ticks, or 50 looks at LookEvery 6.
    /// </summary>
    private const int RepathEvery = 18;
    private const int LoseAfter = 300;
    private const int LookEvery = 6;

    /// <summary>how far away it can see someone: a ring round the walker</summary>
    public const float SightRange = 80f;

    /// <summary>how far its path looks ahead, in grid cells</summary>
    public const int MaxChaseSteps = 120;

    private const int PauseAfterHit = 50;
    private const int AlertTicks = 45;
    private const float PixelsPerWalkFrame = 3f;

    private readonly Random _random;
    private readonly int _w;
    private readonly int _h;
    private float _x;
    private float _y;
    private float _vx;
    private float _vy;
    private readonly PointF _home;
    private int _dir;
    private bool _onGround;
    private bool _climbing;
    private float _walked;
    private int _repath;
    private int _unseen;
    private int _look;
    private int _pause;
    private int _alert;
    private int _flash;
    private int _hum;
    private int _step;
    private List<Point> _path = new();
    private float? _goalX;
    private int _health;

    public Sentinel(SentinelKind kind, PointF feet, Random random)
    {
        Kind = kind;
        _random = random;
        if (kind == SentinelKind.Drone)
        {
            _w = 8;
            _h = 8;
            _x = feet.X - _w / 2f;
            // A drone hovers with its centre 8 px above its feet, and that point is its home for
            // bobbing.
            _y = feet.Y - 8 - _h / 2f;
            _home = new PointF(feet.X, feet.Y - 8);
        }
        else
        {
            _w = 8;
            _h = 14;
            _x = feet.X - _w / 2f;
            // A walker's bottom edge rests on the feet.
            _y = feet.Y - _h;
        }

        _dir = random.Next(2) == 0 ? 1 : -1;
        // A random starting count spreads repathing, so sentinels placed together don't all search
        // on the same tick.
        _repath = random.Next(RepathEvery);
        _health = MaxHealth;
    }

    public SentinelKind Kind { get; }

    public int MaxHealth => Kind switch { SentinelKind.Hunter => 3, SentinelKind.Guard => 4, _ => 2 };

    public float Damage => Kind == SentinelKind.Drone ? 10f : 15f;

    // Walkers cross the whole plant, the drone floats above one place.
    private float Speed => Kind switch { SentinelKind.Guard => 0.7f, SentinelKind.Hunter => 0.85f, _ => 0.7f };
    private float PatrolSpeed => 0.4f;
    private float ClimbSpeed => 0.7f;

    public Rectangle Bounds => new((int)Math.Floor(_x), (int)Math.Floor(_y), _w, _h);

    public bool Chasing { get; private set; }

    public bool Dead { get; private set; }

    /// <summary>An id for this sentinel, set by whoever places it.</summary>
    public string? Id { get; set; }

    private PointF Center => new(_x + _w / 2f, _y + _h / 2f);

    public void Update(Room room, SentinelNav nav, Character wren, EffectSystem effects)
    {
        if (Dead)
        {
            return;
        }

        if (_flash > 0)
        {
            _flash--;
        }

        if (_alert > 0)
        {
            _alert--;
        }

        if (_pause > 0)
        {
            _pause--;
        }

        var tw = room.Map.TileWidth;
        var th = room.Map.TileHeight;

        // look every few ticks: the walls are the slow part
        if (--_look <= 0)
        {
            _look = LookEvery;
            Look(room, wren);
        }

        // While it is chasing it holds a route round the plant, recomputed every so
        // often so it follows where they are now rather than where they were.
        if (Chasing && --_repath <= 0)
        {
            _repath = RepathEvery;
            FindPath(nav, wren, tw, th);
        }

        if (Kind == SentinelKind.Drone)
        {
            Fly(room, wren, tw, th);
        }
        else
        {
            Walk(room, wren, tw, th);
        }

        // vat of molten metal is not solid, so the walker has to get into it rather than stand on it
        if (room.Lava.Touches(Bounds))
        {
            Dead = true;
            room.Lava.Burn(Center, effects, room);
            return;
        }

        // Only for a moment: a walker that kept yanking back while they were already out of
        // reach would hurt no matter how fast they ran.
        if (_pause == 0 && !wren.Down && wren.Bounds.IntersectsWith(Bounds) && wren.Hurt(Center.X, Damage))
        {
            _pause = PauseAfterHit;
            _vx = wren.X + wren.Width / 2f < Center.X ? 1f : -1f;
            if (Kind == SentinelKind.Drone)
            {
                _vy = -1;
            }
        }

        if (Kind == SentinelKind.Drone)
        {
            // the hum, played again every so often
            if (_hum > 0)
            {
                _hum--;
                return;
            }

            _hum = Sfx.PlayAt("drone", Center) ? 60 : 20;
        }
    }

    /// <summary>
    /// It stops chasing when she is down. It starts when it sees her, and gives up after
    /// going unseen for a while.
    /// </summary>
    private void Look(Room room, Character wren)
    {
        if (wren.Down)
        {
            Chasing = false;
            _path.Clear();
            return;
        }

        if (Sees(room, wren))
        {
            _unseen = 0;
            if (!Chasing)
            {
                StartChase();
            }
        }
        else if (Chasing && (_unseen += LookEvery) >= LoseAfter)
        {
            Chasing = false;
            _path.Clear();
        }
    }

    private void StartChase()
    {
        Chasing = true;
        _unseen = 0;
        _alert = AlertTicks;
        // A count of 1 makes the repath check in Update, which runs after Look, search on this
        // same tick.
        _repath = 1;
        Sfx.PlayAt("sentinelalert", Center);
    }

    /// <summary>within its ring, its way forward, and nothing solid between</summary>
    public bool Sees(Room room, Character wren)
    {
        // A drone looks from its centre, a walker from 3 px below its top. Both aim at a point a
        // third of the way down Wren.
        var from = new PointF(Center.X, Kind == SentinelKind.Drone ? Center.Y : _y + 3);
        var to = new PointF(wren.X + wren.Width / 2f, wren.Y + wren.Height / 3f);
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        var d = (float)Math.Sqrt(dx * dx + dy * dy);
        if (d > SightRange)
        {
            return false;
        }

        // A walker sees only ahead of it, with 4 px of grace behind.
        if (Kind != SentinelKind.Drone && dx * _dir < -4)
        {
            return false;
        }

        // Samples about every 3 px and skips both ends. A distance of 30 gives 11 steps and tests
        // 10 points.
        var steps = (int)(d / 3f) + 1;
        for (var i = 1; i < steps; i++)
        {
            var t = (float)i / steps;
            if (room.IsSolidPoint(from.X + dx * t, from.Y + dy * t))
            {
                return false;
            }
        }

        return true;
    }

    private void FindPath(SentinelNav nav, Character wren, int tw, int th)
    {
        if (Kind == SentinelKind.Drone)
        {
            var from = new Point((int)(Center.X / tw), (int)(Center.Y / th));
            var to = new Point((wren.X + wren.Width / 2) / tw, (wren.Y + wren.Height / 3) / th);
            _path = nav.FlyPath(from, to, MaxChaseSteps, out _);
        }
        else
        {
            // The cell holding the walker's bottom pixel row.
            var from = new Point((int)(Center.X / tw), (int)((_y + _h - 1) / th));
            _path = nav.WalkPath(from, WrenFeetCell(nav, wren, tw, th), Kind == SentinelKind.Hunter, MaxChaseSteps, out _);
        }
    }

    /// <summary>
    /// Where a walker should head for. This is the cell at Wren's feet, moved down to the first
    /// cell a walker can stand or climb in.
    /// </summary>
    private static Point WrenFeetCell(SentinelNav nav, Character wren, int tw, int th)
    {
        var c = (wren.X + wren.Width / 2) / tw;
        var r = (wren.Y + wren.Height - 1) / th;
        // Looks at most 12 rows down. If no standable cell is found, the point 12 rows below is
        // used anyway.
        for (var i = 0; i < 12 && !nav.WalkerNode(c, r); i++)
        {
            r++;
        }

        return new Point(c, r);
    }

    private void Walk(Room room, Character wren, int tw, int th)
    {
        var dx = 0f;
        var climb = false;
        var climbDir = 0f;
        var cell = new Point((int)(Center.X / tw), (int)((_y + _h - 1) / th));

        if (_pause > 0)
        {
            _vx *= 0.85f;
            dx = _vx;
        }
        else if (Chasing)
        {
            // Not on the path: repath within 2 ticks.
            var at = _path.IndexOf(cell);
            if (at < 0)
            {
                _repath = Math.Min(_repath, 2);
            }

            // null both when off the path and when on its last cell.
            var next = at < 0 || at + 1 >= _path.Count ? (Point?)null : _path[at + 1];
            if (at < 0)
            {
                // off the path it worked out (one route is reworked every few frames), so still head at the goal
                if (_goalX is { } x && _onGround)
                {
                    dx = Math.Clamp(x - Center.X, -Speed, Speed);
                }
            }
            else if (next is not { } n)
            {
                var wrenX = wren.X + wren.Width / 2f;
                if (Math.Abs(wren.Y + wren.Height - (_y + _h)) < th)
                {
                    dx = Math.Clamp(wrenX - Center.X, -Speed, Speed);
                }
            }
            else if (n.X == cell.X)
            {
                climb = true;
                climbDir = n.Y < cell.Y ? -1 : 1;
            }
            else
            {
                var wantX = n.X * tw + tw / 2f;
                _goalX = wantX;
                dx = Math.Clamp(wantX - Center.X, -Speed, Speed);
            }
        }
        else
        {
            dx = Patrol(room, tw);
        }

        if (dx != 0)
        {
            _dir = dx > 0 ? 1 : -1;
        }

        if (climb)
        {
            Climb(room, climbDir, tw);
            return;
        }

        _climbing = false;
        _vy = Math.Min(_vy + Gravity, MaxFall);
        Move(room, dx, _vy);

        // A step sound every 24 ticks of moving on the ground.
        if (_onGround && dx != 0 && ++_step % 24 == 0)
        {
            Sfx.PlayAt("sentinelstep", Center);
        }
    }

    // walks back and forth, turning round at a wall or at a ledge
    private float Patrol(Room room, int tw)
    {
        if (!_onGround)
        {
            return 0;
        }

        var b = Bounds;
        // A one-pixel column just past the leading edge. It turns at a wall, or where that column
        // has no ground under it, i.e. a ledge.
        var ahead = new Rectangle(_dir > 0 ? b.Right : b.X - 1, b.Y, 1, b.Height);
        if (room.Map.IsSolid(ahead) || !room.IsGround(ahead))
        {
            _dir = -_dir;
        }

        return _dir * PatrolSpeed;
    }

    private void Climb(Room room, float dir, int tw)
    {
        _goalX = null;
        if (!_climbing)
        {
            // get on the centre of the ladder, so it doesn't catch a ledge
            var x = (float)Math.Floor(Center.X / tw) * tw + (tw - _w) / 2f;
            if (!room.Map.IsSolid(new Rectangle((int)x, (int)Math.Floor(_y), _w, _h)))
            {
                _x = x;
            }

            _y = (float)Math.Round(_y);
            _climbing = true;
        }

        _vx = 0;
        _vy = 0;
        var dy = dir * ClimbSpeed;
        var bb = Bounds;
        var move = default(MoveHit);
        var resolved = room.Map.MoveAndCollide(bb, 0, (int)Math.Floor(_y + dy) - bb.Y, out move, true);
        // The fractional position is kept unless the move was stopped.
        _y = Snap(move.HitY ? resolved.Y : _y + dy);
        _walked += Math.Abs(dy);
        _onGround = false;
    }

    private void Move(Room room, float dx, float dy)
    {
        var b = Bounds;
        var move = default(MoveHit);
        var resolved = room.Map.MoveAndCollide(
            b,
            (int)Math.Floor(_x + dx) - b.X,
            (int)Math.Floor(_y + dy) - b.Y,
            out move,
            false);

        _x = Snap(move.HitX ? resolved.X : _x + dx);
        _y = Snap(move.HitY ? resolved.Y : _y + dy);
        // A machine's walker stands on a lift at its level just as she does.
        if (dy >= 0 && !move.HitY && room.LandOnLift(resolved.X, _w, b.Bottom, resolved.Bottom, out var top))
        {
            _y = top - _h;
            move.HitY = true;
        }

        // A patroller turns at a wall. A chaser keeps facing its route.
        if (move.HitX && !Chasing)
        {
            _dir = -_dir;
        }

        if (move.HitY)
        {
            _vy = 0;
        }

        // _walked counts pixels moved and drives the walk animation.
        _walked += Math.Abs(resolved.X - b.X);
        _onGround = room.IsGround(Bounds);
    }

    private void Fly(Room room, Character wren, int tw, int th)
    {
        var speed = Speed;
        if (_pause > 0)
        {
            _vx *= 0.9f;
            _vy *= 0.9f;
            MoveFree(room, _vx, _vy);
            return;
        }

        float dx, dy;
        if (Chasing && _path.Count > 0)
        {
            // straight at the next open cell of the route it worked out, which goes round the
            // machinery rather than (as aiming at Wren would) straight through it.
            var cell = new Point((int)(Center.X / tw), (int)(Center.Y / th));
            var at = _path.IndexOf(cell);
            if (at < 0)
            {
                _repath = Math.Min(_repath, 2);
            }

            var next = at < 0 || at + 1 >= _path.Count ? (Point?)null : _path[at + 1];
            var wantX = next is { } n ? n.X * tw + tw / 2f : wren.X + wren.Width / 2f;
            var wantY = next is { } m ? m.Y * th + th / 2f : wren.Y + wren.Height / 3f;
            dx = wantX - Center.X;
            dy = wantY - Center.Y;
            _vx = Math.Clamp(dx, -speed, speed);
            _vy = Math.Clamp(dy, -speed, speed);
            if (Math.Abs(dx) > 0.5f)
            {
                _dir = dx > 0 ? 1 : -1;
            }
        }
        else
        {
            // bob about at home (the drone doesn't patrol a whole level)
            var t = _walked / 60.0 + _home.X;
            var homeX = _home.X + (float)Math.Sin(t * 0.7) * 16;
            var homeY = _home.Y + (float)Math.Sin(t * 1.4) * 4;
            dx = homeX - Center.X;
            dy = homeY - Center.Y;
            speed = PatrolSpeed;
            _vx = Math.Clamp(dx, -speed, speed);
            _vy = Math.Clamp(dy, -speed, speed);
            if (Math.Abs(dx) > 0.5f)
            {
                _dir = dx > 0 ? 1 : -1;
            }
        }

        MoveFree(room, _vx, _vy);
        _walked++;
    }

    private void MoveFree(Room room, float dx, float dy)
    {
        var b = Bounds;
        var move = default(MoveHit);
        var resolved = room.Map.MoveAndCollide(
            b,
            (int)Math.Floor(_x + dx) - b.X,
            (int)Math.Floor(_y + dy) - b.Y,
            out move,
            true);

        _x = Snap(move.HitX ? resolved.X : _x + dx);
        _y = Snap(move.HitY ? resolved.Y : _y + dy);
    }

    /// <summary>
    /// Values within 0.01 of a whole pixel snap to it, e.g. 11.996 becomes 12, so float drift can't
    /// leave a box a pixel short.
    /// </summary>
    private static float Snap(float v)
    {
        var r = (float)Math.Round(v);
        return Math.Abs(v - r) < 0.01f ? r : v;
    }

    /// <summary>
    /// Takes damage. When its health runs out, it dies in a burst of sparks and smoke.
    /// </summary>
    public void Hit(int damage, EffectSystem effects, Room room)
    {
        if (Dead)
        {
            return;
        }

        _health -= damage;
        _flash = 10;
        var at = Center;
        if (_health > 0)
        {
            Sfx.PlayAt("bolthit", at);
            if (!Chasing)
            {
                // being hurt gets its attention
                StartChase();
            }

            return;
        }

        Dead = true;
        Sfx.PlayAt("sentineldie", at);
        var colours = new[] { Shell, Outline, ELVIRO.SDLColors.FromRgb(150, 156, 170), Eye };
        for (var i = 0; i < 14; i++)
        {
            // Aimed up (-π/2), spread up to 1.5 radians to either side.
            var a = (-Math.PI / 2) + ((_random.NextDouble() * 2 - 1) * 1.5);
            var speed = 0.8f + (float)_random.NextDouble() * 1.8f;
            effects.Add(new Spark(room, at.X, at.Y, (float)Math.Cos(a) * speed, (float)Math.Sin(a) * speed,
                _random.Next(40, 80), colours[i % colours.Length], ELVIRO.SDLColors.FromRgb(50, 50, 60)) { Shape = PrimitiveShape.Rect, StartSize = 2f, EndSize = 1f });
        }

        for (var i = 0; i < 3; i++)
        {
            effects.Add(new SmokePuff(room, at.X + _random.Next(-3, 4), at.Y, ((float)_random.NextDouble() - 0.5f) * 0.4f, 0.3f,
                _random.Next(50, 80), ELVIRO.SDLColors.FromRgb(80, 80, 88, 140), 3f, 9f));
        }
    }

    public void Draw(int scrollX, int scrollY, int tick)
    {
        // While flashing, it is hidden on every other pair of ticks.
        if (Dead || (_flash > 0 && (_flash / 2) % 2 == 1))
        {
            return;
        }

        var b = Bounds;
        var cx = b.X + _w / 2 - scrollX;
        var (tex, size) = Texture();
        if (tex != IntPtr.Zero)
        {
            var chasing = Chasing ? 1 : 0;
            SDL.SDL_Rect src, dst;
            if (Kind == SentinelKind.Drone)
            {
                // 4 frames across, calm row over chasing row
                var cw = size.Width / 4;
                var rh = size.Height / 2;
                var frame = (tick / 6) % 4;
                var bob = (tick / 16) % 2;
                src = new SDL.SDL_Rect { x = frame * cw, y = chasing * rh, w = cw, h = rh };
                dst = new SDL.SDL_Rect { x = cx - cw / 2, y = b.Y + _h / 2 - scrollY - rh / 2 + bob, w = cw, h = rh };
            }
            else
            {
                // 4 stepping across plus 2 climbing, facing left a set of six to the right
                var cw = size.Width / 12;
                var rh = size.Height / 2;
                // A walk frame lasts 3 px of movement, a climb frame 4 px.
                var frame = _climbing ? 4 + (int)(_walked / 4f) % 2 : (int)(_walked / PixelsPerWalkFrame) % 4;
                if (_dir < 0)
                {
                    frame += 6;
                }

                src = new SDL.SDL_Rect { x = frame * cw, y = chasing * rh, w = cw, h = rh };
                dst = new SDL.SDL_Rect { x = cx - cw / 2, y = b.Bottom - scrollY - rh, w = cw, h = rh };
            }

            SDL.SDL_RenderCopy(LastLaunchGame.SdlRenderer, tex, ref src, ref dst);
        }
        else
        {
            Palette.Fill(b.X - scrollX, b.Y - scrollY, _w, _h, Outline);
            Palette.Fill(b.X - scrollX + 1, b.Y - scrollY + 1, _w - 2, _h - 2, Kind == SentinelKind.Hunter ? HunterShell : Shell);
            Palette.Fill(cx + (_dir > 0 ? 0 : -2), b.Y - scrollY + 2, 2, 2, Chasing ? Eye : CalmEye);
        }

        // The alert mark blinks in 4-tick halves.
        if (_alert > 0 && (_alert / 4) % 2 == 0)
        {
            var ax = cx - 1;
            var ay = b.Y - scrollY - 9;
            Palette.Fill(ax - 1, ay - 1, 4, 9, Outline);
            Palette.Fill(ax, ay, 2, 4, Eye);
            Palette.Fill(ax, ay + 5, 2, 2, Eye);
        }
    }

    private (nint Texture, Size Size) Texture()
    {
        if (!Art.TryGetValue(Kind, out var set))
        {
            set = MachineArt.Load(Kind == SentinelKind.Guard ? "sprites/sentinel.png" : Kind == SentinelKind.Hunter ? "sprites/sentinel_hunter.png" : "sprites/sentinel_drone.png", "sentinels are drawn as plain boxes");
            Art[Kind] = set;
        }

        return set;
    }

    public bool DrawsOn(DrawLayer layer) => layer == DrawLayer.Enemies;

    public void Draw(DrawLayer layer, in DrawContext view) => Draw(view.ScrollX, view.ScrollY, view.Tick);
}
