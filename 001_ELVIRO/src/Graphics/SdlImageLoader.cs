using ELVIRO.Interfaces;
using SDL2;
using System;
using System.Drawing;
using System.IO;

namespace ELVIRO
{
    /// <summary>
    /// The engine's default <see cref="IImageLoader"/>. It decodes images with
    /// <a href="https://github.com/StbSharp/StbImageSharp">StbImageSharp</a>, a pure managed decoder, rather than with
    /// SDL2_image's native loader.
    /// </summary>
    /// <remarks>
    /// This is why the engine does not need SDL2_image installed: there is no native image code to load and nothing
    /// to go missing at run time.
    /// </remarks>
    public class SdlImageLoader : IImageLoader
    {
        private readonly IntPtr _renderer;

        public SdlImageLoader(IntPtr renderer)
        {
            _renderer = renderer;
        }

        /// <summary>
        /// A file that cannot be read or decoded yields (IntPtr.Zero, Size.Empty) instead of an
        /// exception.
        /// </summary>
        public (IntPtr Image, Size Size) LoadImage(string imageFile)
            => CreateTexture(CreateSurfaceHandleFromFile(imageFile), _renderer);

        public (IntPtr Image, Size Size) LoadImage(ResourceInfo resource)
            => CreateTexture(CreateSurfaceHandleFromResource(resource), _renderer);

        public Surface? LoadSurfaceFromImage(string imagePath, IntPtr renderer)
        {
            IntPtr surfaceHandle = CreateSurfaceHandleFromFile(imagePath);
            return surfaceHandle != IntPtr.Zero ? new Surface(surfaceHandle) : null;
        }

        public Surface? LoadSurfaceFromImage(ResourceInfo resourceName, IntPtr renderer)
        {
            IntPtr surfaceHandle = CreateSurfaceHandleFromResource(resourceName);
            return surfaceHandle != IntPtr.Zero ? new Surface(surfaceHandle) : null;
        }

        /// <summary>
        /// Decodes a file and turns it into an ARGB8888 SDL surface. A file that is unreadable or not an image returns
        /// <see cref="IntPtr.Zero"/> rather than throwing.
        /// </summary>
        private static IntPtr CreateSurfaceHandleFromFile(string imagePath)
        {
            try
            {
                using FileStream stream = File.OpenRead(imagePath);
                // The surface is built before the using block disposes the stream.
                return CreateSdlSurface(Decode(stream));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to load image from file " + imagePath + "! Error: " + ex.Message);
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Decodes an embedded resource and turns it into an ARGB8888 SDL surface. A resource that is unreadable or
        /// not an image returns <see cref="IntPtr.Zero"/> rather than throwing.
        /// </summary>
        private static IntPtr CreateSurfaceHandleFromResource(ResourceInfo resource)
        {
            try
            {
                return ResourceLoader.LoadResource(resource, stream =>
                {
                    return CreateSdlSurface(Decode(stream));
                });
            }
            catch (Exception ex)
            {
                // resource?.Path keeps a null resource from throwing a second exception inside the
                // catch.
                Console.WriteLine("Unable to load image from resource " + resource?.Path + "! Error: " + ex.Message);
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Decodes an image into 32-bit RGBA, so whatever was in the file ends up in the one layout
        /// <see cref="CreateSdlSurface"/> reads.
        /// </summary>
        private static StbImageSharp.ImageResult Decode(Stream stream)
            => StbImageSharp.ImageResult.FromStream(stream, StbImageSharp.ColorComponents.RedGreenBlueAlpha);

        /// <summary>
        /// Turns a surface into a texture on the renderer and frees the surface. Returns the texture and its size, or
        /// <see cref="IntPtr.Zero"/> and <see cref="Size.Empty"/> on failure.
        /// </summary>
        private static (IntPtr Texture, Size Size) CreateTexture(IntPtr surface, IntPtr renderer)
        {
            if (surface == IntPtr.Zero)
            {
                return (IntPtr.Zero, Size.Empty);
            }

            IntPtr texture = SDL.SDL_CreateTextureFromSurface(renderer, surface);
            // The surface is freed whether or not texture creation succeeds, so callers never own
            // it.
            SDL.SDL_FreeSurface(surface);
            if (texture == IntPtr.Zero)
            {
                Console.WriteLine("Unable to create texture! SDL_Error: " + SDL.SDL_GetError());
                return (IntPtr.Zero, Size.Empty);
            }

            // The reported size is read back from the texture itself.
            SDL.SDL_QueryTexture(texture, out _, out _, out int width, out int height);
            return (texture, new Size(width, height));
        }

        /// <summary>
        /// Creates an ARGB8888 SDL surface of the image's size and copies the decoded (RGBA) pixels into it, swapping
        /// the bytes into an arrangement SDL reads as ARGB regardless of the platform's endianness: on a little-endian
        /// machine ARGB8888 is byte order B, G, R, A; on a big-endian one it is A, R, G, B.
        /// The caller owns the returned surface; if copying fails, the surface is freed and the error rethrown.
        /// </summary>
        private static IntPtr CreateSdlSurface(StbImageSharp.ImageResult image)
        {
            int width = image.Width;
            int height = image.Height;

            IntPtr surfaceHandle = SDL.SDL_CreateRGBSurfaceWithFormat(0, width, height, 32, SDL.SDL_PIXELFORMAT_ARGB8888);
            if (surfaceHandle == IntPtr.Zero)
            {
                Console.WriteLine("Unable to create surface! SDL_Error: " + SDL.SDL_GetError());
                return IntPtr.Zero;
            }

            try
            {
                // This is a copy of the surface header; only its pixels pointer and pitch are used
                // below.
                SDL.SDL_Surface surface = System.Runtime.InteropServices.Marshal.PtrToStructure<SDL.SDL_Surface>(surfaceHandle);

                byte[] pixels = image.Data;
                // For example, a 3-px-wide image has 12 source bytes per row, and image.Data holds
                // width * height * 4 bytes.
                int source_stride = width * 4;  //Tight RGBA, as decoded.
                var row_bytes = new byte[source_stride]; //Reused per row.

                for (int y = 0; y < height; y++)
                {
                    int source_offset = y * source_stride;

                    for (int x = 0; x < source_stride; x += 4)
                    {
                        byte red = pixels[source_offset + x];
                        byte green = pixels[source_offset + x + 1];
                        byte blue = pixels[source_offset + x + 2];
                        byte alpha = pixels[source_offset + x + 3];

                        //SDL_PIXELFORMAT_ARGB8888 is a 32-bit word holding A|R|G|B from the most significant byte
                        //down. A little-endian host stores a word's *least* significant byte first, so B lands first.
                        if (BitConverter.IsLittleEndian)
                        {
                            row_bytes[x] = blue;
                            row_bytes[x + 1] = green;
                            row_bytes[x + 2] = red;
                            row_bytes[x + 3] = alpha;
                        }
                        else
                        {
                            row_bytes[x] = alpha;
                            row_bytes[x + 1] = red;
                            row_bytes[x + 2] = green;
                            row_bytes[x + 3] = blue;
                        }
                    }

                    //Rows are copied on their own because the destination pitch is not guaranteed to equal width * 4.
                    IntPtr destination = new IntPtr(surface.pixels.ToInt64() + (long)y * surface.pitch);
                    // Only width * 4 bytes are written per row, so any padding up to the pitch is
                    // left untouched.
                    System.Runtime.InteropServices.Marshal.Copy(row_bytes, 0, destination, source_stride);
                }
            }
            catch
            {
                // Freeing before the rethrow means a failed copy leaks no surface. The callers'
                // catch then logs the error and returns IntPtr.Zero.
                SDL.SDL_FreeSurface(surfaceHandle);
                throw;
            }

            return surfaceHandle;
        }
    }
}
