using System;
using System.Drawing;
using ELVIRO;
using SDL2;

namespace LastLaunch
{
    /// <summary>
    /// A cell of power that lies on the floor and fills Hollis's battery when she walks
    /// over it.
    /// </summary>
    public sealed class PowerCell : IWorldDrawable
    {
        public const float Charge = 35.0f;
        private const int BlinkTicks = 120;
        private const int BoxW = 8;
        private const int BoxH = 12;

        private static readonly SDL.SDL_Color Outline = SDLColors.FromRgb(18, 20, 26);
        private static readonly SDL.SDL_Color Casing = SDLColors.FromRgb(70, 74, 86);
        private static readonly SDL.SDL_Color Cap = SDLColors.FromRgb(170, 176, 188);
        private static readonly SDL.SDL_Color Cell = SDLColors.FromRgb(90, 230, 120);
        private static readonly SDL.SDL_Color CellBright = SDLColors.FromRgb(190, 255, 200);

        /// <summary>Where it rests (level spawn), as the feet point.</summary>
        private readonly Point _placedFeet;
        /// <summary>Not null once it has been knocked loose - then it bounces about.</summary>
        private readonly LooseBody? _body;

        void IWorldDrawable.Draw(DrawLayer layer, in DrawContext view) => Draw(layer, in view);

        /// <summary>Ticks left before a loose cell blinks away; -1 for level-placed cells.</summary>
        public int Life { get; private set; } = -1;

        public PowerCell(Point feet) => _placedFeet = feet;

        private PowerCell(PointF top, float vx)
        {
            // Subtracting 4 (half of BoxW) centres the 8-wide box on top.X.
            _body = new LooseBody(top.X - 4f, top.Y, BoxW, BoxH, vx, 0.5f);
            Life = 30 * GameTime.TicksPerSecond;   // 30 s
        }

        /// <summary>A cell knocked loose: it keeps flying the way it was knocked,
        /// and blinks away after a while (or burns in the lava).</summary>
        public static PowerCell Dropped(PointF top, float vx) => new(top, vx);

        /// <summary>
        /// A loose cell's feet are the bottom centre of its body. BoxW / 2 is integer 4.
        /// </summary>
        private Point FeetPoint => _body == null
            ? _placedFeet
            : new Point(_body.Bounds.X + BoxW / 2, _body.Bounds.Bottom);

        public bool Loose => _body != null;
        public bool Gone { get; private set; }
        public bool Burned { get; private set; }

        public string? Id { get; set; }

        public void Update(Room room)
        {
            if (_body == null || Collected || Gone) return;
            // Life is counted down before the test, so a dropped cell lasts exactly its starting
            // number of updates. Level-placed cells return above and keep Life at -1.
            if (--Life <= 0) { Gone = true; return; }
            _body.Update(room);
            if (room.Lava.Touches(Bounds)) { Gone = true; Burned = true; }
        }

        /// <summary>Already picked up.</summary>
        public bool Collected { get; private set; }

        /// <summary>
        /// A placed cell's box is 8x12, standing on the feet point and centred on it.
        /// </summary>
        public Rectangle Bounds => _body?.Bounds
            ?? new Rectangle(FeetPoint.X - BoxW / 2, FeetPoint.Y - BoxH, BoxW, BoxH);

        public void Collect(Character hollis, EffectSystem effects)
        {
            Collected = true;
            Sfx.PlayAt("powercell", new PointF(FeetPoint.X, FeetPoint.Y - 6));
            // The battery is capped at 100. At 80 a cell gives 100, not 115.
            hollis.Battery = Math.Min(100f, hollis.Battery + Charge);
            effects.Burst(PrimitiveShape.Point, FeetPoint.X, FeetPoint.Y - 6, BoxH, 0.6f, 1.6f, 0.05f, 30, Cell, 2f, null, BoxH);
        }

        /// <summary>Marks it as picked up, without the pickup sound, charge or sparks.</summary>
        public void MarkCollected() => Collected = true;

        public void Draw(int scrollX, int scrollY, int tick)
        {
            if (Collected || Gone) return;
            // For the last BlinkTicks updates it is hidden 4 ticks out of every 8. Only loose
            // cells blink, because placed cells never have Life below zero.
            if (Loose && Life < BlinkTicks && tick / 4 % 2 == 0) return;   // about to vanish - blink
            // Placed cells bob 1 px, toggling every 24 ticks. Loose cells already move, so they
            // don't bob.
            int bob = Loose ? 0 : tick / 24 % 2;
            int x = FeetPoint.X - scrollX - 3;
            int y = FeetPoint.Y - scrollY - 11 - bob;
            // The halo alpha pulses between 40 and 70.
            byte glow = (byte)(40 + 30 * Math.Abs(Math.Sin(tick * 0.08)));
            Renderer.Instance.FillRect(x - 2, y - 1, BoxW + 3, BoxH + 1, SDLColors.FromRgb(90, 230, 120, glow));

            Palette.Fill(x + 2, y, 3, 1, Outline);      // cap
            Palette.Fill(x + 2, y + 1, 3, 1, Cap);
            Palette.Fill(x, y + 2, BoxW - 1, BoxH - 3, Outline);
            Palette.Fill(x + 1, y + 3, BoxW - 3, BoxH - 5, Casing);
            Palette.Fill(x + 2, y + 4, 3, 5, Cell);
            // The bright row steps through rows y+4..y+8, one row every 8 ticks, and repeats every
            // 40 ticks.
            Palette.Fill(x + 2, y + 4 + tick / 8 % 5, 3, 1, CellBright);   // charge tick climbing up
        }

        public bool DrawsOn(DrawLayer layer) => layer == DrawLayer.Pickups;

        public void Draw(DrawLayer layer, in DrawContext view) => Draw(view.ScrollX, view.ScrollY, view.Tick);
    }
}
