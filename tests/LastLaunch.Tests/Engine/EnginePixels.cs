using System.Runtime.InteropServices;
using ELVIRO;
using SDL2;
using Xunit;

namespace LastLaunch.Tests;

/// <summary>The engine's renderer under the dummy video driver, what it drew, read back, and the engine tests' files.</summary>
internal static class EnginePixels
{
    public static readonly (byte, byte, byte) Black = (0, 0, 0), Red = (255, 0, 0), Green = (0, 255, 0), Blue = (0, 0, 255);

    public static string Data(string file) => Path.Combine(AppContext.BaseDirectory, "Data", "engine-a", file);

    public static IntPtr Open(int width = 64, int height = 48)
    {
        Renderer.Instance.Initialize("engine test", new RendererSettings { LogicalWidth = width, LogicalHeight = height, Vsync = false });
        Renderer.Instance.ClearScreen(0, 0, 0, 255);
        return Renderer.Instance.SDLRenderer;
    }

    public static SDL.SDL_Color Color((byte R, byte G, byte B) c) => new() { r = c.R, g = c.G, b = c.B, a = 255 };

    /// <summary>The colour at a pixel of what the renderer is drawing to.</summary>
    public static (byte, byte, byte) Pixel(int x, int y)
    {
        var (r, g, b) = At(Read(x + 1, y + 1), x + 1, x, y);
        return ((byte)r, (byte)g, (byte)b);
    }

    public static TtfFont Font(int size = 14) => new(Renderer.Instance.SDLRenderer, FontFinder.Find("DejaVuSans.ttf")!, size);

    /// <summary>The current target's pixels, ARGB, row by row.</summary>
    public static int[] Read(int width, int height)
    {
        var pixels = new int[width * height];
        var rect = new SDL.SDL_Rect { w = width, h = height };
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try { Assert.Equal(0, SDL.SDL_RenderReadPixels(Renderer.Instance.SDLRenderer, ref rect, SDL.SDL_PIXELFORMAT_ARGB8888, handle.AddrOfPinnedObject(), width * 4)); }
        finally { handle.Free(); }
        return pixels;
    }

    public static (int r, int g, int b) At(int[] pixels, int width, int x, int y)
    {
        int p = pixels[y * width + x];
        return ((p >> 16) & 255, (p >> 8) & 255, p & 255);
    }

    /// <summary>A sprite of one plain colour, as a texture the engine's sprites share.</summary>
    public static SpriteBase Sprite(int width, int height, int argb = -1)
    {
        var texture = ELVIRO.Graphics3D.Textures3D.FromPixels(Renderer.Instance.SDLRenderer, width, height, Enumerable.Repeat(argb, width * height).ToArray());
        return new SpriteBase(Renderer.Instance.SDLRenderer, new[] { texture }, width, height);
    }
}
