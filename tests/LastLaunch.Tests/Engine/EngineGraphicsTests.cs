using System.Drawing;
using System.Runtime.InteropServices;
using ELVIRO;
using ELVIRO.Interfaces;
using SDL2;
using Xunit;

namespace LastLaunch.Tests;

public class EngineGraphicsTests
{
    [Fact]
    public void B2_TheCameraZoomsARenderTargetOntoTheWindowAndParallaxLags()
    {
        var renderer = EnginePixels.Open(32, 16);
        try
        {
            // A 32x16 view at zoom 2 sees 16x8 of the world. Smoothing 1 moves straight to the
            // target.
            var camera = new Camera(32, 16) { Smoothing = 1f, Zoom = 2f };
            camera.SetBounds(64, 32);
            // In a 64x32 world the last corner is at 64 - 16 = 48 and 32 - 8 = 24.
            camera.Update(1000, 1000);   // far past the world: stops at its corner
            Assert.Equal(new Rectangle(48, 24, 16, 8), camera.VisibleRect);
            camera.Shake(3, 2);
            camera.Update();
            camera.Update();
            // Two updates end the shake, and the next puts the view back at the clamped corner.
            Assert.False(camera.IsShaking);
            camera.Update();
            Assert.Equal(new Rectangle(48, 24, 16, 8), camera.VisibleRect);

            using var target = new RenderTarget(32, 16);
            Assert.True(target.Begin());
            target.Clear(EnginePixels.Color(EnginePixels.Black));
            // World positions minus the scroll give target positions, so the square at (48, 24)
            // lands at (0, 0).
            Renderer.Instance.FillRect(48 - camera.ScrollX, 24 - camera.ScrollY, 8, 8, EnginePixels.Color(EnginePixels.Red));
            // World row 31 is row 7 of the target.
            Renderer.Instance.DrawLine(0, 31 - camera.ScrollY, 31, 31 - camera.ScrollY, EnginePixels.Color(EnginePixels.Green));
            target.End();
            Renderer.Instance.ClearScreen(0, 0, 0, 255);
            target.DrawZoomed(camera);
            // Zoom 2 makes the 8 px square 16 px wide, half of the 32-wide view.
            Assert.Equal(EnginePixels.Red, EnginePixels.Pixel(2, 2));      // the world's 8 px square fills half the view
            Assert.Equal(EnginePixels.Red, EnginePixels.Pixel(15, 13));
            Assert.Equal(EnginePixels.Black, EnginePixels.Pixel(20, 2));
            Assert.Equal(EnginePixels.Green, EnginePixels.Pixel(20, 15));  // the world's last row, two pixels high

            var backdrop = new ParallaxLayer(new SpriteBase(renderer, EnginePixels.Data("blue.png"))) { X = 30, FactorX = 0.5f, FactorY = 0f };
            backdrop.Draw(camera.ScrollX, camera.ScrollY, 32, 16);      // 30 - 40 / 2
            // blue.png is 4 px wide, so from x 10 it covers 10 to 13.
            Assert.Equal(EnginePixels.Blue, EnginePixels.Pixel(11, 1));
            // The layer is drawn over the zoomed picture without clearing, so red shows left of
            // it.
            Assert.Equal(EnginePixels.Red, EnginePixels.Pixel(9, 1));

            Renderer.Instance.ToggleFullscreen();
            Assert.True(Renderer.Instance.IsFullscreen);
            // Toggled back so later tests get a window again.
            Renderer.Instance.ToggleFullscreen();
            Assert.False(Renderer.Instance.IsFullscreen);
        }
        finally { Renderer.Instance.Shutdown(); }
    }

    [Fact]
    public void B3_ImagesLoadFromFilesEmbeddedResourcesAndTheAssetsFolder()
    {
        var renderer = EnginePixels.Open(32, 16);
        try
        {
            var loader = new SdlImageLoader(renderer);
            var (image, size) = loader.LoadImage(EnginePixels.Data("sheet.png"));
            Assert.Equal(new Size(16, 8), size);
            var where = new SDL.SDL_Rect { x = 0, y = 0, w = 16, h = 8 };
            SDL.SDL_RenderCopy(renderer, image, IntPtr.Zero, ref where);
            Assert.Equal(EnginePixels.Red, EnginePixels.Pixel(1, 1));
            Assert.Equal(EnginePixels.Green, EnginePixels.Pixel(12, 6));
            Assert.Equal(IntPtr.Zero, loader.LoadImage(EnginePixels.Data("level.txt")).Image);   // not an image: no texture, no throw

            // Embedded resources are looked up in the game's own assembly.
            ResourceInfo.Assembly = typeof(LastLaunchGame).Assembly;
            var tiles = new ResourceInfo("Assets/rooms/vault_tiles.png");
            Assert.NotEqual(Size.Empty, loader.LoadImage(tiles).Size);
            using (var surface = loader.LoadSurfaceFromImage(tiles, renderer))
                Assert.True(Marshal.PtrToStructure<SDL.SDL_Surface>(surface!.Handle).w > 0);
            // The first four bytes are the fixed PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, ResourceLoader.LoadResourceBytes(tiles)[..4]);

            Assets.Folder = Path.Combine("Data", "engine-a");
            // The finally puts the folder back so other tests see the default Assets folder.
            try
            {
                Assert.True(Assets.Exists("blue.png"));
                Assert.Equal(new Size(4, 4), loader.LoadImage(Assets.Path("blue.png")).Size);
            }
            finally { Assets.Folder = "Assets"; }
        }
        finally { Renderer.Instance.Shutdown(); }
    }

    [Fact]
    public void B4_SpritesAnimateSheetsCutTilesAndScrollingSpritesScroll()
    {
        var renderer = EnginePixels.Open(32, 16);
        try
        {
            var sprite = new SpriteBase(renderer, new[] { EnginePixels.Data("red.png"), EnginePixels.Data("blue.png") });
            // A looping run over frames 0 and 1. Each sleep below lets it move one frame.
            sprite.AnimationManager.AddAnimation(new FrameAnimator(0, 1, 5) { Loop = true });
            sprite.Move(2, 2);
            sprite.Draw();
            Assert.Equal(EnginePixels.Red, EnginePixels.Pixel(3, 3));
            Thread.Sleep(20);
            sprite.Update(default);
            sprite.Draw();
            Assert.Equal(EnginePixels.Blue, EnginePixels.Pixel(3, 3));
            Thread.Sleep(20);
            sprite.Update(default);
            // After frame 1 it wraps back to 0.
            Assert.Equal(0, sprite.AnimationManager.GetCurrentAnimator().CurrentFrame);   // looped

            var sheet = new SpriteSheet(renderer, EnginePixels.Data("sheet.png"),
                new List<BaseTile> { new() { Index = 7, XOffset = 8, YOffset = 0, Width = 8, Height = 8 } });
            sheet.Draw(10, 0, 7);
            Assert.Equal(EnginePixels.Green, EnginePixels.Pixel(11, 1));
            // Drawn at (10, 0) at 8x8, its middle is (14, 4).
            Assert.Equal(new Point(14, 4), sheet.MidSprite);

            // The strip steps 4 px left on each update.
            var strip = new ScrollingSprite(renderer, EnginePixels.Data("sheet.png"), 4, ScrollDirection.Left, 32, 16);
            Assert.Equal(1, strip.FrameCount);   // one image, loaded once
            strip.Move(0, 8);
            strip.Update(default);
            strip.Draw();
            Assert.Equal(EnginePixels.Red, EnginePixels.Pixel(1, 9));     // the image has moved 4 px left
            Assert.Equal(EnginePixels.Green, EnginePixels.Pixel(5, 9));
            // The image is 16 wide, so the next copy starts at 16 - 4 = 12.
            Assert.Equal(EnginePixels.Red, EnginePixels.Pixel(13, 9));    // and the next copy follows it
        }
        finally { Renderer.Instance.Shutdown(); }
    }
}
