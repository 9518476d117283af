using System;
using ELVIRO;
using LastLaunch;
using SDL2;

namespace LastLaunch
{
    /// <summary>Painting backdrops: a screen's static artwork, loaded once as a texture and
    /// drawn whole — scaled to the game area, cropped to its 384:216 shape and smoothed, so
    /// a picture of any size fits.</summary>
    internal static class Paintings
    {
        /// <summary>The texture and its source rect: the whole image cropped to 384:216, in
        /// SDL_RenderCopy's terms — or IntPtr.Zero when the image will not load.</summary>
        public static nint Load(string file, out SDL.SDL_Rect source, string what)
        {
            // Source is set first, so it holds an empty rect on every failed path.
            source = default;
            if (!GameAssets.Exists(file))
            {
                Console.WriteLine($"{what} {file} is not embedded.");
                return IntPtr.Zero;
            }
            var (texture, size) = new SdlImageLoader(LastLaunchGame.SdlRenderer)
                .LoadImage(GameAssets.Resource(file));
            if (texture == IntPtr.Zero || size.Width <= 0 || size.Height <= 0)
            {
                Console.WriteLine($"{what} {file} could not be loaded.");
                return IntPtr.Zero;
            }

            // Pictures are scaled to the game's 384x216 screen: smooth them (nearest
            // sampling would show raw pixels); an SDL without the call keeps the default.
            try { SDL.SDL_SetTextureScaleMode(texture, SDL.SDL_ScaleMode.SDL_ScaleModeLinear); }
            catch (System.EntryPointNotFoundException) { }

            // The whole image, centred and cropped to 384:216.
            int w = size.Width, h = size.Height;
            // Cross-multiplying compares the shapes in integers: a wider picture loses its sides,
            // a taller one its top and bottom. For 1920x1200, 414720 < 460800, so the height is
            // cropped to 1080, starting at y 60.
            if (w * LastLaunchGame.PlayfieldHeight > h * LastLaunchGame.PlayfieldWidth)
            {
                int cw = h * LastLaunchGame.PlayfieldWidth / LastLaunchGame.PlayfieldHeight;
                source = new SDL.SDL_Rect { x = (w - cw) / 2, y = 0, w = cw, h = h };
            }
            else
            {
                int ch = w * LastLaunchGame.PlayfieldHeight / LastLaunchGame.PlayfieldWidth;
                source = new SDL.SDL_Rect { x = 0, y = (h - ch) / 2, w = w, h = ch };
            }
            // The caller owns the texture and frees it, as LogoState does in Terminate.
            return texture;
        }
    }
}
