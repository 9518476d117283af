using System;
using System.Drawing;
using ELVIRO;
using SDL2;
using static SDL2.SDL;

namespace LastLaunch
{
    /// <summary>
    /// A conveyor belt across a run of tiles that carries whatever stands on
    /// its surface. Its setting cycles through three states; a running belt
    /// animates its tread and plays a sound.
    /// </summary>
    public sealed class Conveyor : IMachine, IWorldDrawable
    {
        public const float Speed = 2.4f; // Pixels per frame.

        private static (IntPtr Texture, Size TileSize)? _art;

        /// <summary>
        /// Placement sets the forward direction; the setting only flips or stops it.
        /// </summary>
        private readonly int _baseDirection; // +1 or -1, derived from endpoint order.
        private float _phase;
        /// <summary>
        /// Frames until the next belt sound may play; 0 means due.
        /// </summary>
        private int _sound;

        /// <summary>
        /// Columns are inclusive and may come in either order. From 5 to 3 at width 16 gives Left
        /// 48, Right 96, direction -1.
        /// </summary>
        public Conveyor(int fromColumn, int toColumn, int surfaceY, int tileWidth)
        {
            int lo = Math.Min(fromColumn, toColumn), hi = Math.Max(fromColumn, toColumn);
            Left = lo * tileWidth;
            Right = (hi + 1) * tileWidth;
            SurfaceY = surfaceY;
            TileWidth = tileWidth;
            _baseDirection = (toColumn >= fromColumn) ? 1 : -1;
        }

        public int Left { get; }
        public int Right { get; }
        public int SurfaceY { get; }
        private int TileWidth { get; }
        public ConveyorSetting Setting { get; private set; }

        /// <summary>Runtime id.</summary>
        public string Id { get; set; }

        /// <summary>
        /// Restoring a setting leaves the sound timer as it is.
        /// </summary>
        public void Restore(ConveyorSetting setting) => Setting = setting;

        /// <summary>
        /// Horizontal pixels per frame: zero when stopped, otherwise Speed in
        /// the placement direction, negated for Reverse.
        /// </summary>
        public float Velocity => Setting == ConveyorSetting.Stopped
            ? 0f
            : Speed * _baseDirection * (Setting == ConveyorSetting.Reverse ? -1 : 1);

        /// <summary>Centre of the belt's surface.</summary>
        public PointF Center => new PointF((Left + Right) / 2f, SurfaceY);

        /// <summary>
        /// Advance the setting one step in a cycle of three. Resets the sound
        /// timer so the new setting's first sound fires next frame.
        /// </summary>
        public void NextSetting()
        {
            // The cycle follows the enum's numeric order, so it relies on its three values being
            // 0, 1 and 2.
            Setting = (ConveyorSetting)(((int)Setting + 1) % 3);
            _sound = 0;
        }

        /// <summary>
        /// The HUD's one-liner: direction reports the travel of Velocity;
        /// positive is right.
        /// </summary>
        public string Status => Setting == ConveyorSetting.Stopped
            ? "CONVEYOR STOPPED"
            : Velocity > 0f ? "CONVEYOR RUNNING RIGHT" : "CONVEYOR RUNNING LEFT";

        /// <summary>0 running right, 1 running left, 2 stopped.</summary>
        public int Screen => Setting == ConveyorSetting.Stopped ? 2 : Velocity > 0f ? 0 : 1;

        /// <summary>
        /// Velocity applied to a feet-on rectangle: nonzero only when the
        /// rectangle's bottom edge is exactly on this surface and horizontally
        /// within its span.
        /// </summary>
        public float VelocityUnder(Rectangle box)
        {
            // The bottom must equal the surface exactly; boxes that only touch an end at Left or
            // Right get nothing.
            if (box.Bottom != SurfaceY || box.Right <= Left || box.Left >= Right) return 0f;
            return Velocity;
        }

        /// <summary>
        /// Advance one frame: move the tread phase and, while running, play the
        /// belt sound every SoundEvery frames, retrying sooner when it was not heard.
        /// </summary>
        public void Update()
        {
            // The phase follows the belt velocity, so it can go negative and the tread runs
            // backwards.
            _phase += Velocity;
            if (_sound > 0) _sound--;
            // If PlayAt reports the sound was not played, the retry comes 15 frames later instead
            // of 50.
            if (Velocity != 0f && _sound == 0)
                _sound = Sfx.PlayAt("conveyor", Center) ? SoundEvery : 15;
        }

        private const int SoundEvery = 50;          // Frames between belt sounds while running.

        private const float PixelsPerFrame = 2f;    // Phase pixels per tread step.
        private static readonly SDL_Color Outline = Palette.Ink;
        private static readonly SDL_Color Tread = SDLColors.FromRgb(58, 60, 70);
        private static readonly SDL_Color TreadLight = SDLColors.FromRgb(104, 108, 122);
        private static readonly SDL_Color Frame = SDLColors.FromRgb(120, 96, 64);

        public void Draw(int scrollX, int scrollY)
        {
            // Art is loaded once and shared by every conveyor. A zero texture means the plain
            // shapes below are drawn from then on.
            if (_art == null) _art = MachineArt.Load("sprites/conveyor.png", "conveyors are drawn as plain shapes");
            // The double modulo keeps the step in 0..3 when the phase is negative: -3 / 2 floors
            // to -2, -2 % 4 is -2, +4 gives 2.
            int phase = (((int)Math.Floor(_phase / PixelsPerFrame)) % 4 + 4) % 4;
            int top = SurfaceY - scrollY;
            int columns = (Right - Left) / TileWidth;
            if (_art.Value.Texture != IntPtr.Zero)
            {
                // The sheet is 12 frames wide: left end, middle and right end, four tread steps
                // each.
                int tile = _art.Value.TileSize.Width / 12, height = _art.Value.TileSize.Height;
                for (int c = 0; c < columns; c++)
                {
                    // With a single column, c == 0 wins and only the left end piece is drawn.
                    int end = c == 0 ? 0 : c == columns - 1 ? 2 : 1;
                    MachineArt.Blit(_art.Value.Texture, (end * 4 + phase) * tile, 0, tile, height, Left + c * TileWidth - scrollX, top);
                }
                return;
            }
            int x0 = Left - scrollX, w = Right - Left;
            Palette.Fill(x0, top, w, 6, Outline);
            Palette.Fill(x0 + 1, top + 1, w - 2, 3, Tread);
            // Lit treads sit every 4 px; odd steps shift them by 2, even steps leave them at 0.
            for (int lx = (phase * 2) % 4; lx < w - 2; lx += 4)
                Palette.Fill(x0 + 1 + lx, top + 1, 1, 3, TreadLight);
            Palette.Fill(x0, top + 5, w, 2, Frame);
        }

        /// <summary>
        /// Drawn only on the Surfaces layer.
        /// </summary>
        public bool DrawsOn(DrawLayer layer) => layer == DrawLayer.Surfaces;

        public void Draw(DrawLayer layer, in DrawContext view) => Draw(view.ScrollX, view.ScrollY);

        void IWorldDrawable.Draw(DrawLayer layer, in DrawContext view) => Draw(layer, in view);
    }
}
