using System;
using System.Drawing;
using System.Linq;
using ELVIRO;
using SDL2;

namespace LastLaunch
{
    /// <summary>
    /// A terminal standing inside a room: only Hollis can work it, and doing so toggles whatever it serves
    /// (a shock circuit) or steps its machine to the next setting. Anyone else is refused.
    /// Sprite is sprites/terminal.png; with no file it draws flat plates and screens.
    /// </summary>
    public sealed class Terminal : IWorldDrawable
    {
        static readonly SDL.SDL_Color Outline = Palette.Ink;
        static readonly SDL.SDL_Color Body = SDLColors.FromRgb(72, 78, 94);
        static readonly SDL.SDL_Color ScreenBack = SDLColors.FromRgb(16, 34, 40);
        static readonly SDL.SDL_Color ScreenOn = SDLColors.FromRgb(96, 220, 200);

        public const float BatteryCost = 5f;

        private const int ReachX = 10;
        private const int ReachY = 6;
        private const int BusyTicks = 40;          //how long the screen shows the confirmation
        private const int RefusedTicks = 45;       //how long the denied screen shows

        private static (nint Texture, Size Size)? _art;

        /// <summary>Which machine this console serves, e.g. a shock circuit.</summary>
        public IMachine Machine { get; set; }

        /// <summary>For a shock circuit, passed on to its Toggle.</summary>
        public int? PowerOffTicks { get; set; }

        private readonly Point _feet;              //standing point, just off a floor
        private int _busy;                         //confirmation flash after use
        private int _refused;                      //denied flash (Wren, or low battery)

        public Terminal(Point feet)
        {
            _feet = feet;
        }

        public Point Feet { get { return _feet; } }

        /// <summary>True when this character is close enough to work the console.</summary>
        public bool InReach(Rectangle who)
        {
            // The reach box is the 12x16 console body grown by ReachX on each side and ReachY
            // above and below. Feet at (100, 200) give (84, 178, 32, 28).
            return new Rectangle(_feet.X - 6 - ReachX, _feet.Y - 16 - ReachY, 32, 28).IntersectsWith(who);
        }

        /// <summary>Hollis spends battery to work the console; anyone else, or a low battery, is refused.</summary>
        public TerminalUse Use(Character who)
        {
            // Reach is checked first so a character out of range gets no denied sound or flash.
            if (!InReach(who.Bounds)) return TerminalUse.NotHere;
            if (!who.UsesBattery) { Refuse(); return TerminalUse.NotHollis; }
            // Battery is spent only after both refusals are ruled out, so a refused use costs
            // nothing.
            if (who.Battery < BatteryCost) { Refuse(); return TerminalUse.LowBattery; }
            who.UseBattery(BatteryCost);
            _busy = BusyTicks;
            // This clears any denied flash, because Draw checks _refused before _busy and would
            // otherwise keep showing the refusal.
            _refused = 0;
            // A shock circuit is toggled with PowerOffTicks while any other machine steps its
            // setting. With no machine, battery is still spent and the confirmation still shows.
            if (Machine is ShockCircuit circuit) circuit.Toggle(PowerOffTicks);
            else Machine?.NextSetting();
            Sfx.PlayAt("terminal", new PointF(_feet.X, _feet.Y - 8));
            return TerminalUse.Done;
        }

        private void Refuse()
        {
            _refused = RefusedTicks;
            Sfx.PlayAt("doordenied", new PointF(_feet.X, _feet.Y - 8));
        }

        public void Update()
        {
            if (_busy > 0) _busy--;
            if (_refused > 0) _refused--;
        }

        public void Draw(int scrollX, int scrollY, int tick)
        {
            int screen;
            // A refusal alternates every 6 ticks between the red denied screen (3) and the
            // machine's own screen. For example, _refused 41 gives 41/6 = 6, which is even, so 3
            // shows. The confirmation alternates every 5 ticks with the lit screen (4). With no
            // machine, screen 2 (the amber bar) stands in.
            if (_refused > 0)
                screen = _refused / 6 % 2 == 0 ? 3 : Machine?.Screen ?? 2;
            else if (_busy <= 0)
                screen = Machine?.Screen ?? 2;
            else if (_busy / 5 % 2 != 0) screen = Machine?.Screen ?? 2;
            else screen = 4;

            // The load result is cached for all terminals, including a missing file (zero
            // texture), so the load is not retried every frame.
            _art ??= MachineArt.Load("sprites/terminal.png", "terminals are drawn as plain consoles");

            int x = _feet.X - scrollX;
            int y = _feet.Y - scrollY;
            if (_art.Value.Texture != IntPtr.Zero)
            {
                int h = _art.Value.Size.Height;
                // Each cell is taken to be 14:18 (width to height). An 18-high sheet that is 98
                // wide gives 98 / 14 = 7 cells. Max keeps a sheet narrower than one cell at a
                // single cell.
                int cells = Math.Max(1, (int)Math.Round(_art.Value.Size.Width / (h * 14f / 18f)));
                int cellWidth = _art.Value.Size.Width / cells;
                if (screen >= cells) screen = screen == 5 ? 4 : 2;   //a sheet without this cell: the lit screen stands in for 5, the amber bar for the rest
                // The cell is anchored bottom-centre on the feet, like the drawn fallback.
                MachineArt.Blit(_art.Value.Texture, screen * cellWidth, 0, cellWidth, h, x - cellWidth / 2, y - h);
                return;
            }
            // The fallback body spans x-6..x+5 and y-16..y-1, the same base the reach box is grown
            // from.
            Palette.Fill(x - 6, y - 16, 12, 16, Outline);
            Palette.Fill(x - 5, y - 15, 10, 15, Body);
            Palette.Fill(x - 4, y - 14, 8, 6, screen == 3 ? Palette.Red : ScreenBack);
            if (screen == 0 || screen == 1)     //arrow pointing right or left
            {
                int dir = screen == 0 ? 1 : -1;
                Palette.Fill(x - 2, y - 12, 4, 2, ScreenOn);
                // The arrow bar covers x-2..x+1, so the head column lands at x+2 for right and x-3
                // for left.
                Palette.Fill(x + dir * 2 - (dir < 0 ? 1 : 0), y - 13, 1, 4, ScreenOn);
            }
            else if (screen == 2)               //amber bar
                Palette.Fill(x - 1, y - 12, 3, 2, Palette.Amber);
            else if (screen == 4)               //confirmation: screen lit
                Palette.Fill(x - 3, y - 13, 6, 4, ScreenOn);
            else if (screen == 5 || screen == 6) //shock circuit glyph: blue on 5, grey on 6
            {
                var glyph = screen == 5 ? SDLColors.FromRgb(150, 190, 255) : Palette.Grey;
                Palette.Fill(x, y - 14, 2, 2, glyph);
                Palette.Fill(x - 2, y - 12, 4, 1, glyph);
                Palette.Fill(x - 2, y - 11, 2, 2, glyph);
                if (screen == 6) Palette.Fill(x - 3, y - 12, 6, 1, Palette.Red);
            }
            Palette.Fill(x - 3, y - 6, 6, 1, Palette.Hollis);   //footing
        }
        /// <summary>
        /// The layer is ignored here. DrawsOn limits drawing to WallFixtures.
        /// </summary>
        void IWorldDrawable.Draw(DrawLayer layer, in DrawContext view) => Draw(layer, in view);

        public bool DrawsOn(DrawLayer layer) => layer == DrawLayer.WallFixtures;

        public void Draw(DrawLayer layer, in DrawContext view) => Draw(view.ScrollX, view.ScrollY, view.Tick);
    }

    internal static class MachineArt
    {
        /// <summary>Loads an embedded machine spritesheet, or falls back to plain drawing with a console line.</summary>
        public static (nint Texture, Size Size) Load(string file, string fallback)
        {
            if (!GameAssets.Exists(file))
            {
                Console.WriteLine($"Image {file} is not embedded (see tools/draw_machines.py); {fallback}.");
                return (IntPtr.Zero, Size.Empty);
            }
            return new SdlImageLoader(LastLaunchGame.SdlRenderer).LoadImage(GameAssets.Resource(file));
        }

        /// <summary>Copies one source rectangle onto the backbuffer (1:1).</summary>
        public static void Blit(nint texture, int sx, int sy, int w, int h, int x, int y)
        {
            if (w <= 0 || h <= 0) return;
            var source = new SDL.SDL_Rect { x = sx, y = sy, w = w, h = h };
            var target = new SDL.SDL_Rect { x = x, y = y, w = w, h = h };
            SDL.SDL_RenderCopy(LastLaunchGame.SdlRenderer, texture, ref source, ref target);
        }
    }

    public enum BindingTab { Player1, Player2, General }

    public enum CharacterId { Wren, Hollis }

    public enum ConveyorSetting { Forward, Stopped, Reverse }

    public enum DoorPress { NotHere, Moved, Unlocked, Locked }

    /// <summary>
    /// Declaration order is draw order, since DrawLayers.InOrder lists these by value. Reordering
    /// the members changes what is drawn over what.
    /// </summary>
    public enum DrawLayer { Surfaces, WallFixtures, Machinery, Pickups, Enemies, Characters, Debris, Projectiles, Effects, Popups }

    public interface IMachine
    {
        PointF Center { get; }

        void NextSetting();

        string Status { get; }

        int Screen { get; }
    }

    public enum ItemKind { None, ArcPistol, MedPatch, KeyPass }

    public enum Screen { Title, Play, Controls, Slots, Intro, Logo }

    /// <summary>Which kind of sentinel robot an enemy is.</summary>
    public enum SentinelKind { Guard, Hunter, Drone }

    public enum TerminalUse { NotHere, Done, NotHollis, LowBattery }

    /// <summary>
    /// A monster's travelling bolt: it flies a straight line at Speed in two sub-steps per tick, trails glow specks,
    /// and bursts into spark particles on the first step into a solid; it dies out when its life runs out.
    /// </summary>
    public sealed class Bolt
    {
        public const float Speed = 5f;       //px per tick
        public const int Damage = 1;
        private const int LifeTicks = 55;    //ticks before it dies out
        public static readonly SDL.SDL_Color Core = SDLColors.FromRgb(230, 250, 255);    //white-blue core
        private static readonly SDL.SDL_Color Glow = SDLColors.FromRgb(120, 226, 255);   //cyan trail
        private readonly Random _random;
        private readonly PointF _dir;

        private float _x, _y;                //current position
        private int _life = LifeTicks;

        public Bolt(PointF from, PointF direction, Random random)
        {
            _x = from.X;
            _y = from.Y;
            _dir = direction;
            _random = random;
        }

        public PointF Position { get { return new PointF(_x, _y); } }

        /// <summary>True once it has burst or expired.</summary>
        public bool Done { get; private set; }

        /// <summary>Steps the sub-steps along its line: stops at the first solid, wears down its range either way.</summary>
        public void Update(Room room, EffectSystem effects)
        {
            if (Done) return;
            // Moving in two half-steps tests for solids every Speed/2 px (2.5) instead of every 5.
            for (int step = 0; step < 2; step++)
            {
                _x += _dir.X * Speed / 2f;
                _y += _dir.Y * Speed / 2f;
                // The return skips the life count, so a bolt that hits a solid always bursts
                // rather than expiring on the same tick.
                if (room.IsSolidPoint(_x, _y)) { Burst(effects, 6); return; }
            }
            // Life only wears down on clear ticks. With a unit direction, range is 55 x 5 = 275
            // px.
            if (--_life <= 0) { Done = true; return; }
            // This fires on one tick in three on average.
            if (_random.Next(3) == 0)   //a trailing glow speck: an ember left where it has just been
                effects.AddColorParticle(PrimitiveShape.Rect, _x - _dir.X * 3f, _y - _dir.Y * 3f, (float)(_random.NextDouble() - .5) * .6f, (float)(_random.NextDouble() - .5) * .6f, 0f, _random.Next(6, 12), Glow, 4f);
        }

        /// <summary>The impact: sparks in all directions just behind the point of impact, alternating white-blue and cyan.</summary>
        public void Burst(EffectSystem effects, int sparks)
        {
            Done = true;
            for (int i = 0; i < sparks; i++)
            {
                double angle = _random.NextDouble() * Math.PI * 2d;
                float speed = .5f + (float)_random.NextDouble() * 1.2f;
                // Sparks start 2 units back along the line, on the side the bolt came from. Even
                // sparks are Core and odd ones Glow.
                effects.AddColorParticle(PrimitiveShape.Rect, _x - _dir.X * 2f, _y - _dir.Y * 2f, (float)Math.Cos(angle) * speed, (float)Math.Sin(angle) * speed, .05f, _random.Next(8, 16), i % 2 == 0 ? Core : Glow, 4f);
            }
        }

        /// <summary>A five-pixel trail back along the line, the two nearest pixels hot, with a glow across the head.</summary>
        public void Draw(int scrollX, int scrollY)
        {
            if (Done) return;
            // The tail is drawn first so the head pixels land on top.
            for (int segment = 4; segment >= 0; segment--)
            {
                int x = (int)Math.Round(_x - _dir.X * segment) - scrollX;
                int y = (int)Math.Round(_y - _dir.Y * segment) - scrollY;
                Palette.Fill(x, y, 1, 1, segment < 2 ? Core : Glow);
                if (segment == 0)
                {
                    Palette.Fill(x - (_dir.Y != 0 ? 1 : 0), y - (_dir.X != 0 ? 1 : 0), _dir.Y != 0 ? 3 : 1, _dir.X != 0 ? 3 : 1, Glow);
                    Palette.Fill(x, y, 1, 1, Core);
                }
            }
        }
    }

    public static class DrawLayers
    {
        /// <summary>
        /// Enum.GetValues returns values in numeric order, which here is declaration order.
        /// </summary>
        public static readonly DrawLayer[] InOrder = (DrawLayer[])System.Enum.GetValues(typeof(DrawLayer));
    }

    public readonly struct DrawContext
    {
        public DrawContext(int scrollX, int scrollY, int viewWidth, int viewHeight, int tick)
        {
            ScrollX = scrollX;
            ScrollY = scrollY;
            ViewWidth = viewWidth;
            ViewHeight = viewHeight;
            Tick = tick;
        }

        public int ScrollX { get; }
        public int ScrollY { get; }
        public int ViewWidth { get; }
        public int ViewHeight { get; }
        public int Tick { get; }
    }

    public interface IWorldDrawable
    {
        bool DrawsOn(DrawLayer layer);

        void Draw(DrawLayer layer, in DrawContext view);
    }
}
