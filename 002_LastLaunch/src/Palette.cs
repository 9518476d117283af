using ELVIRO;
using SDL2;

namespace LastLaunch
{
    /// <summary>Shared colors and rectangle drawing for the game's own screens.</summary>
    public static class Palette
    {
        /// <summary>
        /// Black is a near-black (8, 10, 16); a pure black has to be built with FromRgb(0, 0, 0,
        /// 255).
        /// </summary>
        public static readonly SDL.SDL_Color Black = SDLColors.FromRgb(8, 10, 16, 255);
        public static readonly SDL.SDL_Color VaultBack = SDLColors.FromRgb(22, 28, 40, 255);
        public static readonly SDL.SDL_Color VaultWall = SDLColors.FromRgb(62, 70, 88, 255);
        public static readonly SDL.SDL_Color VaultEdge = SDLColors.FromRgb(110, 122, 146, 255);
        public static readonly SDL.SDL_Color Wren = SDLColors.FromRgb(236, 150, 72, 255);
        public static readonly SDL.SDL_Color Hollis = SDLColors.FromRgb(96, 196, 220, 255);
        public static readonly SDL.SDL_Color White = SDLColors.FromRgb(236, 240, 248, 255);
        public static readonly SDL.SDL_Color Grey = SDLColors.FromRgb(130, 140, 160, 255);
        public static readonly SDL.SDL_Color Amber = SDLColors.FromRgb(255, 196, 64, 255);
        public static readonly SDL.SDL_Color Exit = SDLColors.FromRgb(90, 230, 140, 255);
        public static readonly SDL.SDL_Color ChargeGood = SDLColors.FromRgb(90, 230, 120, 255);
        public static readonly SDL.SDL_Color ChargeLow = SDLColors.FromRgb(240, 176, 48, 255);
        public static readonly SDL.SDL_Color ChargeDead = SDLColors.FromRgb(90, 30, 34, 255);
        public static readonly SDL.SDL_Color Red = SDLColors.FromRgb(230, 72, 72, 255);
        public static readonly SDL.SDL_Color Ink = SDLColors.FromRgb(20, 22, 30, 255);

        public static void Fill(int x, int y, int w, int h, SDL.SDL_Color c)
        {
            // The draw colour is set on every call, because the renderer keeps one draw colour
            // that every caller shares.
            SDL.SDL_SetRenderDrawColor(LastLaunchGame.SdlRenderer, c.r, c.g, c.b, c.a);
            var r = new SDL.SDL_Rect { x = x, y = y, w = w, h = h };
            SDL.SDL_RenderFillRect(LastLaunchGame.SdlRenderer, ref r);
        }

        public static void Outline(int x, int y, int w, int h, SDL.SDL_Color c)
        {
            SDL.SDL_SetRenderDrawColor(LastLaunchGame.SdlRenderer, c.r, c.g, c.b, c.a);
            var r = new SDL.SDL_Rect { x = x, y = y, w = w, h = h };
            SDL.SDL_RenderDrawRect(LastLaunchGame.SdlRenderer, ref r);
        }

        /// <summary>Like Fill, but blended over what is already drawn by the colour's alpha.
        /// Blending is switched off again afterwards, so other drawing stays opaque.</summary>
        public static void FillTranslucent(int x, int y, int w, int h, SDL.SDL_Color c)
        {
            // The mode is put back to NONE, not to whatever it was before, so other drawing is
            // expected to run with blending off.
            SDL.SDL_SetRenderDrawBlendMode(LastLaunchGame.SdlRenderer, SDL.SDL_BlendMode.SDL_BLENDMODE_BLEND);
            Fill(x, y, w, h, c);
            SDL.SDL_SetRenderDrawBlendMode(LastLaunchGame.SdlRenderer, SDL.SDL_BlendMode.SDL_BLENDMODE_NONE);
        }

        /// <summary>Outline counterpart of FillTranslucent: a 1-pixel frame blended over
        /// whatever is already drawn.</summary>
        public static void OutlineTranslucent(int x, int y, int w, int h, SDL.SDL_Color c)
        {
            SDL.SDL_SetRenderDrawBlendMode(LastLaunchGame.SdlRenderer, SDL.SDL_BlendMode.SDL_BLENDMODE_BLEND);
            Outline(x, y, w, h, c);
            SDL.SDL_SetRenderDrawBlendMode(LastLaunchGame.SdlRenderer, SDL.SDL_BlendMode.SDL_BLENDMODE_NONE);
        }

        /// <summary>Draws a one-pixel Ink border around the rectangle, then fills the
        /// rectangle with <paramref name="body"/>.</summary>
        public static void Plate(int x, int y, int w, int h, SDL.SDL_Color body)
        {
            // The border is a filled rect one pixel larger on each side, and then the body
            // overdraws its middle; in the other order the Ink would cover the body. A 10x4 plate
            // at (5, 5) puts Ink over 12x6 from (4, 4).
            Fill(x - 1, y - 1, w + 2, h + 2, Ink);
            Fill(x, y, w, h, body);
        }

        /// <summary>Dims the whole screen (a pause panel over the frozen game).</summary>
        public static void Dim(byte alpha)
        {
            // Alpha 0 leaves the playfield as it is, and 255 turns it fully black.
            FillTranslucent(0, 0, LastLaunchGame.PlayfieldWidth, LastLaunchGame.PlayfieldHeight, SDLColors.FromRgb(0, 0, 0, alpha));
        }
    }
}
