using System.Runtime.InteropServices;
using ELVIRO;
using SDL2;
using Xunit;

namespace LastLaunch.Tests.Engine;

/// <summary>The engine's renderer under the dummy video driver, and what it drew, read back.</summary>
internal static class EnginePixels
{
    public static IntPtr Open(int width = 64, int height = 48)
    {
        Renderer.Instance.Initialize("engine test", new RendererSettings { LogicalWidth = width, LogicalHeight = height, Vsync = false });
        return Renderer.Instance.SDLRenderer;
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
