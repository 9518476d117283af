/*
 * Runs a room's earthquake cycle of calm, rumble and quake, timed in game ticks. Each Update
 * counts a shared timer down, shakes the camera and, during the quake, spawns Debris at ceiling
 * spots found by scanning upward from the lower part of the view. Each Debris throws off dust as a
 * warning, then falls under gravity and shatters on the floor or on the first character it hurts.
 * Quakes updates, removes and draws the pieces. For builds the cycle from a "min-max" seconds
 * setting, and StartNow and StartSoon override the timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using ELVIRO;
using SDL2;

namespace LastLaunch
{
    /// <summary>
    /// Level earthquakes: the ground shakes, the walls judder, and rock falls off the
    /// ceiling - enough to hurt a character below. A quake may also be started right away.
    /// </summary>
    public sealed class Quakes
    {
        private enum Phase { Calm, Rumble, Quake }

        private const int RumbleTicks = 70;     // the shake before it starts
        private const int QuakeTicks = 150;     // how long the quake itself lasts
        private const float RumbleShake = 1.0f; // px the shake range goes from each side
        private const float QuakeShake = 3.5f;
        private const int DebrisEveryMin = 10;  // ticks between falling rock while it lasts
        private const int DebrisEveryMax = 22;
        private const int DebrisWarningTicks = 36; // glints on the roof before a piece lets go

        private readonly Room _room;
        private readonly int _minTicks;
        private readonly int _maxTicks;
        private Phase _phase;
        /// <summary>
        /// Ticks left in the current phase. What it counts down to depends on _phase.
        /// </summary>
        private int _timer;
        private int _nextDebris;
        private readonly Random _random = new();
        private readonly List<Debris> _debris = new();

        /// <summary>The earthquake began this update - the fall of rock is on its way.</summary>
        public bool JustStarted { get; private set; }
        public bool Active => _phase != Phase.Calm;

        /// <summary>A level's setting like "25-45" - calm 25..45 seconds between quakes. Null for none.</summary>
        public static Quakes? For(Room room, string? setting)
        {
            // The setting must be exactly two integers with a positive minimum. A leading minus,
            // as in "-5-10", splits into three parts and is rejected.
            if (string.IsNullOrWhiteSpace(setting)) return null;
            string[] bits = setting.Split('-');
            if (bits.Length == 2 && int.TryParse(bits[0].Trim(), out int lo) && int.TryParse(bits[1].Trim(), out int hi) && lo > 0)
                return new Quakes(room, lo, hi);
            Console.WriteLine($"Game setting quakes = \"{setting}\" should look like 25-45 (seconds between quakes); no quakes.");
            return null;
        }

        private Quakes(Room room, int minSeconds, int maxSeconds)
        {
            _room = room;
            _minTicks = minSeconds * GameTime.TicksPerSecond;
            // Clamping keeps the random range valid. For example, "30-20" becomes a fixed
            // 30-second wait, and the +1 below makes the maximum inclusive.
            _maxTicks = Math.Max(minSeconds, maxSeconds) * GameTime.TicksPerSecond;
            _timer = _random.Next(_minTicks, _maxTicks + 1);
        }

        /// <summary>
        /// This replaces whatever phase is running, even a quake in progress, with a calm of 180
        /// ticks.
        /// </summary>
        public void StartSoon() { _phase = Phase.Calm; _timer = 180; }
        public void StartNow() { _phase = Phase.Rumble; _timer = RumbleTicks; }

        public void Update(Camera camera, EffectSystem effects, Character[] characters)
        {
            _timer--;
            // Cleared on every update, so JustStarted is true only for the one update in which
            // Rumble turns into Quake.
            JustStarted = false;
            switch (_phase)
            {
                case Phase.Calm:
                    if (_timer <= 0) StartNow();
                    break;
                case Phase.Rumble:
                    camera.Shake(RumbleShake, 4);
                    // About one tick in four sheds a single dust particle. A null spot is ignored
                    // by DustFrom.
                    if (_random.Next(4) == 0)
                        DustFrom(RandomCeilingSpot(camera), effects, 1);
                    if (_timer <= 0)
                    {
                        _phase = Phase.Quake;
                        _timer = QuakeTicks;
                        // Zero makes the pre-decrement below reach -1 on the first quake tick, so
                        // the first rock spawns at once.
                        _nextDebris = 0;
                        JustStarted = true;
                        Sfx.Play("quake");
                    }
                    break;
                case Phase.Quake:
                    camera.Shake(QuakeShake, 4);
                    if (--_nextDebris <= 0)
                    {
                        _nextDebris = _random.Next(DebrisEveryMin, DebrisEveryMax + 1);
                        var spot = RandomCeilingSpot(camera);
                        if (spot.HasValue) _debris.Add(new Debris(spot.Value, DebrisWarningTicks, _random));
                    }
                    // When the quake ends, a fresh calm interval is drawn. Rocks already spawned
                    // keep updating, because the loop below runs in every phase.
                    if (_timer <= 0) { _phase = Phase.Calm; _timer = _random.Next(_minTicks, _maxTicks + 1); }
                    break;
            }
            // The loop runs backwards so RemoveAt skips no element. A falling rock hits at most
            // one character: the first whose Hurt returns true, after which it shatters. If Hurt
            // returns false, the rock passes on.
            for (int i = _debris.Count - 1; i >= 0; i--)
            {
                var d = _debris[i];
                d.Update(_room, effects);
                if (d.Falling)
                    foreach (var c in characters)
                        if (d.Bounds.IntersectsWith(c.Bounds) && c.Hurt(d.Center.X, Debris.Damage))
                        { d.Shatter(effects, _room); break; }
                if (d.Done) _debris.RemoveAt(i);
            }
        }

        public void Draw(int scrollX, int scrollY)
        {
            foreach (var d in _debris) d.Draw(scrollX, scrollY);
        }

        /// <summary>
        /// Picks an x at least 16 px inside each side of the view and starts three quarters of the
        /// way down it. It returns null if that start is solid, if no solid pixel lies above before
        /// the view top, or if the pixel one tile above the contact is open. The result is the
        /// floored row just under the ceiling.
        /// </summary>
        private PointF? RandomCeilingSpot(Camera camera)
        {
            int tileH = _room.Map.TileHeight;
            float x = camera.ScrollX + 16 + (float)_random.NextDouble() * (camera.ViewWidth - 32);
            float y = camera.ScrollY + camera.ViewHeight * 0.75f;
            if (_room.IsSolidPoint(x, y)) return null;
            // The loop has an empty body. It climbs one pixel at a time while the pixel above is
            // open.
            for (int top = camera.ScrollY + 2; y > top && !_room.IsSolidPoint(x, y - 1); y--) { }
            if (!_room.IsSolidPoint(x, y - 1)) return null;
            if (!_room.IsSolidPoint(x, y - 1 - tileH)) return null; // a wall, not a roof
            return new PointF(x, MathF.Floor(y));
        }

        private void DustFrom(PointF? spot, EffectSystem effects, int count)
        {
            if (!spot.HasValue) return;
            for (int i = 0; i < count; i++)
            {
                // Horizontal drift is within about ±0.15 px per tick.
                float vx = (float)(_random.NextDouble() - 0.5) * 0.3f;
                effects.AddColorParticle(PrimitiveShape.Circle, spot.Value.X + _random.Next(-2, 3), spot.Value.Y + 1, vx, 0.3f, 0.05f, _random.Next(30, 60), Debris.Dust, 4);
            }
        }
    }

    /// <summary>One fragment of falling roof rock. Glints first, then falls until it lands on
    /// the floor with a smash, as a shower of pebbles.</summary>
    public sealed class Debris
    {
        public const float Damage = 15.0f;
        private const float Gravity = 0.18f;
        private const float MaxFall = 4.5f;

        public static readonly SDL.SDL_Color Dust = SDLColors.FromRgb(150, 140, 128);
        private static readonly SDL.SDL_Color Outline = SDLColors.FromRgb(20, 20, 26);
        private static readonly SDL.SDL_Color Rock = SDLColors.FromRgb(104, 96, 92);
        private static readonly SDL.SDL_Color RockLight = SDLColors.FromRgb(146, 138, 130);
        private static readonly SDL.SDL_Color RockDark = SDLColors.FromRgb(70, 64, 64);

        private readonly Random _random;
        private readonly int _w;
        private readonly int _h;
        private float _x;
        private float _y;
        private float _vy;
        private int _warning;

        public Debris(PointF ceiling, int warningTicks, Random random)
        {
            _random = random;
            // The upper bounds of Random.Next are exclusive, so the width is 4 to 7 px and the
            // height 4 to 6 px. The rock is centred on the ceiling spot.
            _w = random.Next(4, 8);
            _h = random.Next(4, 7);
            _x = ceiling.X - _w / 2f;
            _y = ceiling.Y;
            _warning = warningTicks;
        }

        /// <summary>
        /// Only a rock that is falling can hurt. During the warning it sits invisible at the
        /// ceiling.
        /// </summary>
        public bool Falling => _warning <= 0 && !Done;
        public bool Done { get; private set; }
        public Rectangle Bounds => new((int)_x, (int)_y, _w, _h);
        public PointF Center => new(_x + _w / 2f, _y + _h / 2f);

        public void Update(Room room, EffectSystem effects)
        {
            if (Done) return;
            if (_warning > 0)
            {
                _warning--;
                // Every third warning tick drops a dust particle from somewhere across the rock's
                // width.
                if (_warning % 3 == 0)
                    effects.AddColorParticle(PrimitiveShape.Circle, _x + _random.Next(0, _w), _y + 1, (float)(_random.NextDouble() - 0.5) * 0.2f, 0.4f, 0.06f, 40, Dust, 4);
                return;
            }
            // The fall speed caps at 4.5 px per tick. The floor is tested over the whole step
            // below the rock's bottom centre so that a fast rock cannot skip a thin floor. On a
            // hit, the rock is snapped so its bottom rests on floorY.
            _vy = Math.Min(_vy + Gravity, MaxFall);
            float bottom = _y + _h;
            float cx = _x + _w / 2f;
            if (room.FloorBetween(cx, bottom, bottom + _vy, out int floorY))
            {
                _y = floorY - _h;
                Shatter(effects, room);
                return;
            }
            _y += _vy;
            // A rock that falls out of the room finishes quietly, without a sound or pebbles.
            if (_y > room.PixelHeight) Done = true;
        }

        /// <summary>Smash into pebbles - landing on the floor, or on a character.</summary>
        public void Shatter(EffectSystem effects, Room room)
        {
            // This guard makes a second call, for example from a character hit after the rock is
            // done, do nothing.
            if (Done) return;
            Done = true;
            Sfx.PlayAt("debris", new PointF(_x + _w / 2f, _y + _h));
            float cx = _x + _w / 2f;
            float cy = _y + _h - 1;
            // This gives 8 to 11 pebbles, depending on the rock's width.
            int count = 4 + _w;
            for (int i = 0; i < count; i++)
            {
                // The angles are centred on -π/2, which is straight up because screen y grows
                // downward, and spread ±1.3 rad.
                double angle = -Math.PI / 2 + (_random.NextDouble() * 2 - 1) * 1.3;
                float speed = 0.6f + (float)_random.NextDouble() * 1.4f;
                // Pebble colours cycle through light, mid and dark rock.
                var c = i % 3 == 0 ? RockLight : (i % 3 == 1 ? Rock : RockDark);
                effects.Add(new Spark(room, cx, cy, (float)Math.Cos(angle) * speed, (float)Math.Sin(angle) * speed,
                    _random.Next(50, 90), c, RockDark) { Shape = PrimitiveShape.Point, StartSize = 2, EndSize = 1 });
            }
            for (int i = 0; i < 6; i++) // the settling dust
                effects.AddColorParticle(PrimitiveShape.Point, cx + _random.Next(-3, 4), cy, (float)(_random.NextDouble() - 0.5) * 0.8f, -0.2f - (float)_random.NextDouble() * 0.3f, -0.005f, 25, SDLColors.FromRgb(150, 140, 128, 150), 3);
        }

        public void Draw(int scrollX, int scrollY)
        {
            if (Done || _warning > 0) return;
            int x = (int)_x - scrollX;
            int y = (int)_y - scrollY;
            // A one-pixel outline is drawn first, then the body, with a light top edge and a dark
            // bottom and right edge.
            Palette.Fill(x - 1, y - 1, _w + 2, _h + 2, Outline);
            Palette.Fill(x, y, _w, _h, Rock);
            Palette.Fill(x, y, _w, 1, RockLight);
            Palette.Fill(x, y + _h - 1, _w, 1, RockDark);
            Palette.Fill(x + _w - 1, y + 1, 1, _h - 1, RockDark);
        }
    }
}
