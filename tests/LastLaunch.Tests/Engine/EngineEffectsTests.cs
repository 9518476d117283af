using ELVIRO;
using SDL2;
using Xunit;

namespace LastLaunch.Tests.Engine;

/// <summary>B13 effects and particles, B14 waypoints, B16 the star field.</summary>
public class EngineEffectsTests
{
    private static SDL.SDL_Color Rgb(byte r, byte g, byte b) => new() { r = r, g = g, b = b, a = 255 };

    [Fact]
    public void ParticlesTextAndAnEmitterDrawWhereTheyAreAndExpire()
    {
        EnginePixels.Open(64, 48);
        try
        {
            using var font = EnginePixels.Font(12);
            var fx = new EffectSystem();
            fx.AddColorParticle(PrimitiveShape.Rect, 10, 10, 0, 0, 0, 3, Rgb(255, 0, 0), 4);
            fx.Burst(PrimitiveShape.Point, 40, 10, 8, 3, 3, 0, 3, Rgb(0, 0, 255), 1);
            fx.AddParticle(EnginePixels.Sprite(4, 4, unchecked((int)0xFF00FF00)), 10, 30, 1, 0, 0, 3);
            fx.AddText(font, "5", 40, 30, Rgb(255, 255, 255), life: 3, vy: 0, shadow: false);
            var emitter = new Emitter(fx) { X = 60, Y = 40, Rate = 1f, MinLife = 2, MaxLife = 2 };
            emitter.Update();
            // 12 = one rect, eight burst points, one sprite, one text and one particle from the
            // emitter.
            Assert.Equal(12, fx.Count);

            // One update before drawing, so moving things are checked after a single step.
            fx.Update();
            Renderer.Instance.ClearScreen(0, 0, 0, 255);
            fx.Draw();
            int[] px = EnginePixels.Read(64, 48);
            // Zero velocity, so the rect is still where it was added.
            Assert.Equal((255, 0, 0), EnginePixels.At(px, 64, 10, 10));
            Assert.Equal((0, 255, 0), EnginePixels.At(px, 64, 12, 29));   // the sprite moved one pixel right
            Assert.Equal((0, 0, 0), EnginePixels.At(px, 64, 8, 29));
            // The emitter's particle starts at the emitter's own spot.
            Assert.Equal((255, 255, 255), EnginePixels.At(px, 64, 60, 40));
            int blue = 0, white = 0;
            for (int y = 0; y < 48; y++)
                for (int x = 30; x < 50; x++)
                {
                    var c = EnginePixels.At(px, 64, x, y);
                    if (c == (0, 0, 255)) blue++;
                    // White is counted only from row 30 down, where the text was placed.
                    if (y >= 30 && c.r > 128 && c.g > 128) white++;
                }
            // Eight points, one pixel each, none on top of another.
            Assert.Equal(8, blue);
            Assert.NotEqual((0, 0, 255), EnginePixels.At(px, 64, 40, 10));   // the burst left its centre
            Assert.True(white > 5);

            // Lives were 3, or 2 for the emitter's, so the third update clears everything.
            fx.Update();
            fx.Update();
            Assert.Equal(0, fx.Count);
        }
        finally { Renderer.Instance.Shutdown(); }
    }

    [Fact]
    public void ASpriteFollowsItsWaypointsToTheLast()
    {
        IntPtr renderer = EnginePixels.Open();
        try
        {
            var sprite = new WayPointSprite(renderer, 4, 4) { Velocity = 2f };
            sprite.SetLocation(0, 0);
            var route = new WayPointProcessor();
            int reached = 0, done = 0;
            route.OnWaypointReached += (_, _) => reached++;
            route.OnWaypointsCompleted += (_, _) => done++;
            route.SetWaypoints(new[] { new WayPoint(10, 0, 0), new WayPoint(10, 10, 0) });
            route.Update(sprite);
            route.Update(sprite);
            // Velocity 2, so two updates cover 4 of the first leg.
            Assert.Equal((4f, 0f), (sprite.LocationX, sprite.LocationY));
            // The 40-update bound ends the loop should completion never fire.
            for (int i = 0; i < 40 && done == 0; i++) route.Update(sprite);
            // Both waypoints are reported, and completion only once.
            Assert.Equal((2, 1), (reached, done));
            Assert.Equal((10, 10), (sprite.X, sprite.Y));
        }
        finally { Renderer.Instance.Shutdown(); }
    }

    [Fact]
    public void AStarFieldDrawsItsStarsAndMovesThemDown()
    {
        EnginePixels.Open(64, 48);
        try
        {
            var stars = new StarField(STARFIELD_TYPE.TOP_DOWN, EnginePixels.Sprite(1, 1), 30, 1, 3, 0);
            HashSet<(int, int)> Drawn()
            {
                Renderer.Instance.ClearScreen(0, 0, 0, 255);
                stars.Draw();
                int[] px = EnginePixels.Read(64, 48);
                // Alpha is masked off, and the index becomes (x, y) with the width of 64.
                return Enumerable.Range(0, px.Length).Where(i => (px[i] & 0xFFFFFF) != 0).Select(i => (i % 64, i / 64)).ToHashSet();
            }
            var before = Drawn();
            stars.Update(default);
            var after = Drawn();
            Assert.True(before.Count > 10);
            Assert.False(before.SetEquals(after));
            // Each star lower down its own column by its speed (1 or 2), or wrapped round to the top.
            Assert.All(after, p => Assert.True(p.Item2 < 2 || before.Contains((p.Item1, p.Item2 - 1)) || before.Contains((p.Item1, p.Item2 - 2))));

            // Out from the centre with a void wider than the screen: no place on it is left, and that ends.
            new StarField(STARFIELD_TYPE.CENTER_OUT, EnginePixels.Sprite(1, 1), 30, 1, 3, 40).Update(default);
        }
        finally { Renderer.Instance.Shutdown(); }
    }
}
