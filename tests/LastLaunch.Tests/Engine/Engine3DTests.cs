using System.Drawing;
using ELVIRO;
using ELVIRO.Graphics3D;
using SDL2;
using Xunit;

namespace LastLaunch.Tests.Engine;

/// <summary>B12: an OBJ model with its MTL colours and picture, and a textured cube,, drawn by Renderer3D into a RenderTarget.</summary>
public class Engine3DTests
{
    [Fact]
    public void AnObjModelAndATexturedCubeAppearWhereTheCameraSeesThem()
    {
        // The 64x48 size is repeated in the viewport, the target and every pixel read.
        IntPtr renderer = EnginePixels.Open(64, 48);
        try
        {
            Mesh quad = ObjLoader.Load(Path.Combine(AppContext.BaseDirectory, "Data", "engine-b", "quad.obj"), renderer);
            Assert.Equal(2, quad.TriangleCount);
            Assert.NotEqual(IntPtr.Zero, quad.Texture);   // gray.png, from the MTL
            var cube = new Object3D(Mesh.Cube(0.6f))
            {
                Position = new Vec3(1.7f, 0f, 0f),
                Texture = Textures3D.FromPixels(renderer, 2, 2, Enumerable.Repeat(unchecked((int)0xFF00FF00), 4).ToArray()),
            };
            var camera = new Camera3D();
            // Orbiting the origin at distance 3 with no turn puts the quad at the centre of the
            // view and the cube, 1.7 to the right, near the right edge.
            camera.Orbit(Vec3.Zero, 3f, 0f, 0f);

            using var target = new RenderTarget(64, 48);
            Assert.True(target.Begin());
            // Opaque black, so anything undrawn reads as (0, 0, 0).
            target.Clear(new SDL.SDL_Color { a = 255 });
            var r3 = new Renderer3D();
            r3.Begin(camera, new Rectangle(0, 0, 64, 48));
            // Halved across, then turned a quarter left: red ends lower left, blue upper right.
            r3.Draw(new Object3D(quad) { Scale = new Vec3(0.5f, 1f, 1f), Rotation = new Vec3(0f, 0f, MathF.PI / 2) });
            r3.Draw(cube);
            r3.End();
            // Read while the target is still bound, so the pixels come from it.
            int[] px = EnginePixels.Read(64, 48);
            target.End();

            var lowerLeft = EnginePixels.At(px, 64, 25, 27);
            var upperRight = EnginePixels.At(px, 64, 39, 21);
            var onCube = EnginePixels.At(px, 64, 58, 24);
            // Lit red 163, halved by the gray picture.
            Assert.True(lowerLeft.r is > 40 and < 120 && lowerLeft.g == 0 && lowerLeft.b == 0, $"lower left {lowerLeft}");
            Assert.True(upperRight.b is > 40 and < 120 && upperRight.r == 0 && upperRight.g == 0, $"upper right {upperRight}");
            Assert.True(onCube.g > 100 && onCube.r == 0 && onCube.b == 0, $"cube {onCube}");
            Assert.Equal((0, 0, 0), EnginePixels.At(px, 64, 32, 14));   // above the turned square
            // Left of the quad, where nothing is drawn.
            Assert.Equal((0, 0, 0), EnginePixels.At(px, 64, 8, 24));
        }
        finally { Renderer.Instance.Shutdown(); }
    }
}
