/*
 * Makes SDL textures for the 3-D path, either by loading an image file or from an array of ARGB
 * pixels. FromPixels copies the pixels into a temporary 32-bit ARGB surface, builds a texture from
 * it and frees the surface. Checkerboard fills such an array with two packed colours. Failures are
 * logged to the console and return IntPtr.Zero.
 */
using System;
using System.Runtime.InteropServices;
using SDL2;

namespace ELVIRO.Graphics3D
{
    /// <summary>Texture helpers for the 3-D path.</summary>
    public static class Textures3D
    {
        /// <summary>Load an image from disk. Returns an SDL texture handle.</summary>
        public static IntPtr Load(IntPtr renderer, string path)
        {
            // Only the first element of the tuple that LoadImage returns is kept.
            return new SdlImageLoader(renderer).LoadImage(path).Item1;
        }

        /// <summary>Build a texture from ARGB pixels (returns 0 on failure).</summary>
        public static IntPtr FromPixels(IntPtr renderer, int width, int height, int[] argb)
        {
            if (argb == null) throw new ArgumentNullException("argb");
            if (width < 1 || height < 1) throw new ArgumentOutOfRangeException("width");
            if (argb.Length < width * height) throw new ArgumentException(
                "Too few pixels for " + width + " x " + height + ".", "argb");

            IntPtr surface = SDL.SDL_CreateRGBSurfaceWithFormat(0, width, height, 32,
                SDL.SDL_PIXELFORMAT_ARGB8888);
            if (surface == IntPtr.Zero)
            {
                Console.WriteLine("Unable to create a surface: " + SDL.SDL_GetError());
                return IntPtr.Zero;
            }
            // The finally frees the surface whether or not texture creation succeeds; the texture
            // keeps its own copy of the pixels.
            try
            {
                SDL.SDL_Surface s = (SDL.SDL_Surface)Marshal.PtrToStructure(surface, typeof(SDL.SDL_Surface));
                // Rows are copied one at a time because a surface row may be padded, so its pitch
                // can exceed width * 4 bytes. Row y starts at index y * width in argb and at byte
                // y * pitch in the surface.
                for (int y = 0; y < height; y++)
                    Marshal.Copy(argb, y * width, System.IntPtr.Add(s.pixels, y * s.pitch), width);

                IntPtr texture = SDL.SDL_CreateTextureFromSurface(renderer, surface);
                if (texture == IntPtr.Zero)
                    Console.WriteLine("Unable to create a texture: " + SDL.SDL_GetError());
                return texture;
            }
            finally { SDL.SDL_FreeSurface(surface); }
        }

        /// <summary>A crisp test card – big contrast makes perspective distortion obvious.</summary>
        public static IntPtr Checkerboard(IntPtr renderer, int size, int cells,
                                          SDL.SDL_Color a, SDL.SDL_Color b)
        {
            if (cells < 1) throw new ArgumentOutOfRangeException("cells");
            int[] pixels = new int[size * size];
            int ca = Pack(a), cb = Pack(b);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // With size 8 and cells 2, x values 0–3 give cx 0 and x values 4–7 give cx 1.
                    // The parity of cx + cy then alternates the two colours.
                    int cx = x * cells / size, cy = y * cells / size;
                    pixels[y * size + x] = ((cx + cy) % 2 == 0) ? ca : cb;
                }
            return FromPixels(renderer, size, size, pixels);
        }

        private static int Pack(SDL.SDL_Color c)
        {
            // Alpha is always set to 0xFF, so c.a is ignored.
            return unchecked((int)0xFF000000) | (c.r << 16) | (c.g << 8) | c.b;
        }
    }
}
