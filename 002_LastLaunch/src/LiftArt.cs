using System;
using System.Drawing;
using LastLaunch;
using SDL2;

namespace LastLaunch
{
    /// <summary>The lift's four pictures, from sprites/ (drawn by tools/draw_lift.py):
    /// lift_platform.png (the slab that rises), lift_housing.png (the shaft housing),
    /// lift_cable.png (one link, tiled along the shaft) and lift_panel.png (the call
    /// panel, a strip of four frames side by side).  Where a picture will not load,
    /// lifts are drawn as plain shapes.</summary>
    internal sealed class LiftArt
    {
        /// <summary>
        /// Each picture with its pixel size; one that is not embedded is kept as IntPtr.Zero with
        /// Size.Empty, and Complete reports that.
        /// </summary>
        private readonly (nint Texture, Size Size) _platform, _housing, _cable, _panel;

        public LiftArt()
        {
            _platform = Load("sprites/lift_platform.png");
            _housing = Load("sprites/lift_housing.png");
            _cable = Load("sprites/lift_cable.png");
            _panel = Load("sprites/lift_panel.png");
        }

        /// <summary>True when every picture was found.  Lift falls back to the
        /// plain shapes when it is not.</summary>
        public bool Complete => _platform.Texture != IntPtr.Zero && _housing.Texture != IntPtr.Zero
            && _cable.Texture != IntPtr.Zero && _panel.Texture != IntPtr.Zero;

        private static (nint Texture, Size Size) Load(string file)
        {
            if (!GameAssets.Exists(file))
            {
                Console.WriteLine($"Lift image {file} is not embedded (see tools/draw_lift.py); lifts are drawn as plain shapes.");
                return (IntPtr.Zero, Size.Empty);
            }
            return new ELVIRO.SdlImageLoader(LastLaunchGame.SdlRenderer).LoadImage(GameAssets.Resource(file));
        }

        /// <summary>Copies one picture at (x, y) drawn at native size - the art is painted at
        /// real size, not scaled.</summary>
        public void Platform(int x, int y) => Blit(_platform.Texture, 0, 0,
            _platform.Size.Width, _platform.Size.Height, x, y);

        /// <summary>The shaft housing, at (x, y).</summary>
        public void Housing(int x, int y) => Blit(_housing.Texture, 0, 0,
            _housing.Size.Width, _housing.Size.Height, x, y);

        /// <summary>One of the call panel's four frames, at (x, y).</summary>
        public void Panel(int frame, int x, int y)
        {
            // The strip holds four frames side by side, so one frame is a quarter of the width.
            // For example, a 64-wide strip gives 16-pixel frames, and frame 2 starts at x 32.
            int frameWidth = _panel.Size.Width / 4;
            Blit(_panel.Texture, frame * frameWidth, 0, frameWidth, _panel.Size.Height, x, y);
        }

        /// <summary>The cable, its link tiled from <paramref name="top"/> down to
        /// <paramref name="bottom"/> and centred on <paramref name="centerX"/>; the last
        /// link is cut to fit.</summary>
        public void Cable(int centerX, int top, int bottom)
        {
            int w = _cable.Size.Width, h = _cable.Size.Height;
            int left = centerX - w / 2;
            // One link per step. With h 8, top 0 and bottom 20, links go at 0 and 8, then a
            // 4-pixel cut link at 16. If top is at or below bottom, nothing is drawn.
            for (int y = top; y < bottom; y += h)
                Blit(_cable.Texture, 0, 0, w, Math.Min(h, bottom - y), left, y);
        }

        private static void Blit(nint texture, int sx, int sy, int w, int h, int x, int y)
        {
            // A zero or negative size, such as an unloaded picture's Size.Empty, draws nothing
            // instead of reaching SDL.
            if (w <= 0 || h <= 0) return;
            var src = new SDL.SDL_Rect { x = sx, y = sy, w = w, h = h };
            // The destination has the same size as the source, so the art is never scaled.
            var dst = new SDL.SDL_Rect { x = x, y = y, w = w, h = h };
            SDL.SDL_RenderCopy(LastLaunchGame.SdlRenderer, texture, ref src, ref dst);
        }
    }
}
