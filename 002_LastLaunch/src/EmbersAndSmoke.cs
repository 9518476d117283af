using System;
using System.Drawing;
using ELVIRO;
using LastLaunch;
using SDL2;

namespace LastLaunch;

/// <summary>
/// A cloud of embers rising from a point, the way a fire throws them up. They lift
/// because they are light and the air between them is hot, sway a little as they go,
/// and cool off and dim on the way up, so they go out after a second or so and a few
/// travel far. They go out against wall and ceiling instead of going into it.
/// </summary>
public sealed class Ember : ColorParticle
{
    static readonly SDL.SDL_Color Hot = SDLColors.FromRgb(255, 240, 170); // YellowWhite: just out of the hearth
    static readonly SDL.SDL_Color Cold = SDLColors.FromRgb(236, 84, 24); // OrangeRed: how far they cool before going

    readonly Room _room;
    readonly float _swayPhase;
    readonly float _swaySpeed;
    readonly float _swayWidth;
    readonly int _flickerSeed;

    public Ember(Room room, float x, float y, float rise, int life, Random random)
        : base(random.Next(3) == 0 ? PrimitiveShape.Rect : PrimitiveShape.Circle,
            x, y,
            (float)(random.NextDouble() - 0.5) * 0.3f, // a sideways drift either way
            -rise,
            0.006f,                                    // a little weight of their own
            life, Hot, 2f)
    {
        _room = room;
        EndColor = Cold;
        EndSize = 1f;
        FadeOutTicks = life / 2;
        _swayPhase = (float)(random.NextDouble() * Math.PI * 2);
        _swaySpeed = 0.06f + (float)random.NextDouble() * 0.08f;
        _swayWidth = 0.15f + (float)random.NextDouble() * 0.25f;
        _flickerSeed = random.Next(1000);
    }

    protected override void OnUpdate()
    {
        // Up is negative, so adding Gravity slows the climb. The Min holds the ember at 0.05
        // upward at the slowest, so it never stops or falls. A rise r reaches that floor after (r
        // - 0.05) / Gravity ticks.
        VY = Math.Min(VY + Gravity, -0.05f); // keeps going up at the end, so it never hangs there

        // The sway is added to the position, not to VX, so it never builds up. The ember swings at
        // most _swayWidth either side of its drift.
        float swayX = (float)Math.Sin(_swayPhase + Age * _swaySpeed) * _swayWidth;
        float nextX = X + VX + swayX;
        float nextY = Y + VY;
        // Max never winds Age back for an ember already in its last six ticks. Returning before
        // the move keeps the ember out of the solid for the ticks it has left.
        if (_room.IsSolidPoint(nextX, nextY)) { Age = Math.Max(Age, Life - 6); return; } // out at contact
        X = nextX;
        Y = nextY;
    }

    /// <summary>Some of them are missed every few frames, so the same cloud does not go up on a loop.</summary>
    public override void Draw(int scrollX, int scrollY)
    {
        // 7919 leaves a remainder of 10 when divided by 11. So this holds exactly when Age plus
        // the seed is a multiple of 11, and each ember skips one frame in eleven. The seed
        // staggers which frame that is from one ember to the next.
        if ((Age + _flickerSeed) * 7919 % 11 == 0) return;
        base.Draw(scrollX, scrollY);
    }
}

/// <summary>
/// A puff of smoke. It swells and fades as it rises and slows down, and it slides
/// along a ceiling or bounces off a wall instead of going into it.
/// </summary>
public sealed class SmokePuff : ColorParticle
{
    readonly Room _room;

    public SmokePuff(Room room, float x, float y, float vx, float rise, int life,
        SDL.SDL_Color color, float startSize, float endSize)
        : base(PrimitiveShape.Rect, x, y, vx, -rise, 0, life, color, startSize)
    {
        _room = room;
        EndSize = endSize;
        // Same colour with alpha 0, so the puff fades out without shifting hue.
        EndColor = new SDL.SDL_Color { r = color.r, g = color.g, b = color.b, a = 0 };
    }

    protected override void OnUpdate()
    {
        VX *= 0.985f; // it vents sideways
        VY *= 0.99f;

        // Settles as it goes up: a rising puff loses its lift against the ceiling, and
        // from then on drifts along it, like gas gathering under a roof.
        float top = Y - CurrentSize / 2;
        // Tested one step ahead at the puff's top edge, and only while rising, so a puff already
        // stopped under the ceiling is left alone.
        if (VY < 0 && _room.IsSolidPoint(X, top + VY))
        {
            VY = 0;
            // Each tick pressed against the ceiling pushes VX 0.01 further from zero. A puff with
            // no sideways speed at all goes right.
            VX += VX >= 0 ? 0.01f : -0.01f;
        }

        float nextX = X + VX;
        // Only the centre row is tested sideways, so the edges of a large puff can overlap a wall.
        if (_room.IsSolidPoint(nextX, Y)) VX = -VX * 0.3f; // bounces instead of landing, so it still spreads
        else X = nextX;

        Y += VY;
    }

    public override void Draw(int scrollX, int scrollY)
    {
        if (Finished) return;
        var c = CurrentColor;
        if (c.a == 0) return;
        int size = Math.Max(2, (int)Math.Round(CurrentSize));
        int step = Math.Max(1, size / 4); // taking the four corners off a square gives a thick plus
        int x = (int)Math.Round(X) - scrollX - size / 2;
        int y = (int)Math.Round(Y) - scrollY - size / 2;
        var soft = new SDL.SDL_Color { r = c.r, g = c.g, b = c.b, a = (byte)(c.a / 2) };
        // The two rectangles overlap in the middle, and each is drawn at half alpha, so the centre
        // comes out denser than the arms. At size 11, step is 2: an 11x7 and a 7x11 rectangle.
        Renderer.Instance.FillRect(x, y + step, size, size - step * 2, soft);
        Renderer.Instance.FillRect(x + step, y, size - step * 2, size, soft);
    }
}

/// <summary>
/// What sets embers free out of a fire. Pointed at a <see cref="Position"/> and a
/// width of flame, it gives off one ember now and then, and the occasional gust of
/// several, while it is near the screen.
/// </summary>
public sealed class EmberSource(PointF feet, int width, Random random)
{
    public const int TrickleEvery = 6; // one tick in six on average
    public const float GustChance = 0.01f;

    readonly Random _random = random;
    readonly int _width = width;

    public PointF Position { get; } = feet;

    /// <summary>The area above the fire that its embers fill.</summary>
    public Rectangle ActiveArea => new((int)Position.X - 40, (int)Position.Y - 140, 80, 150);

    /// <summary>Only while <paramref name="nearScreen"/>, so an unseen source spends nothing.</summary>
    public void Update(EffectSystem effects, Room room, bool nearScreen)
    {
        if (!nearScreen) return;
        if (_random.Next(TrickleEvery) == 0) Emit(effects, room, 1);
        // Next's upper bound is exclusive, so a gust is 4 to 7 embers, on about one tick in a
        // hundred.
        if (_random.NextDouble() < GustChance) Emit(effects, room, _random.Next(4, 8));
    }

    void Emit(EffectSystem effects, Room room, int count)
    {
        for (int i = 0; i < count; i++)
        {
            float x = Position.X + (float)(_random.NextDouble() - 0.5) * _width;
            float rise = 0.35f + (float)_random.NextDouble() * 0.5f;
            // Each ember lives 50 to 109 ticks and starts one pixel above the source.
            effects.Add(new Ember(room, x, Position.Y - 1, rise, _random.Next(50, 110), _random));
        }
    }
}

/// <summary>
/// Where smoke comes out: the seam of a steel door, or a furnace's stack. While it is
/// near the screen, one puff drifts up every 8 to 18 ticks.
/// </summary>
public sealed class SmokeSource(PointF feet, int width, Random random)
{
    public const int MinEvery = 8;
    public const int MaxEvery = 18;

    readonly Random _random = random;
    readonly int _width = width;
    /// <summary>
    /// A random start staggers sources so they do not puff together. A start of 0 goes below zero
    /// at once and puffs on the first near-screen tick.
    /// </summary>
    int _wait = random.Next(MaxEvery);

    public PointF Position { get; } = feet;

    /// <summary>The area above the source that its smoke fills.</summary>
    public Rectangle ActiveArea => new((int)Position.X - 60, (int)Position.Y - 160, 120, 170);

    public void Update(EffectSystem effects, Room room, bool nearScreen)
    {
        // The short-circuit means the wait only counts down while the source is near the screen.
        if (!nearScreen || --_wait > 0) return;

        // The next wait.
        _wait = _random.Next(MinEvery, MaxEvery + 1);

        float x = Position.X + (float)(_random.NextDouble() - 0.5) * _width;
        float sideways = (float)(_random.NextDouble() - 0.5) * 0.3f;
        float rise = 0.3f + (float)_random.NextDouble() * 0.25f;
        int lighten = _random.Next(-12, 13);
        // Clamp keeps each shifted channel within a byte instead of wrapping round.
        var colour = new SDL.SDL_Color
        {
            r = (byte)Math.Clamp(Colour.r + lighten, 0, 255),
            g = (byte)Math.Clamp(Colour.g + lighten, 0, 255),
            b = (byte)Math.Clamp(Colour.b + lighten, 0, 255),
            a = Colour.a
        };
        effects.Add(new SmokePuff(room, x, Position.Y - 3, sideways, rise,
            _random.Next(110, 170), colour, 3, 11 + _random.Next(5)));
    }

    // The grey of the smoke, before each puff is lightened or darkened by up to 12.
    public static readonly SDL.SDL_Color Colour = SDLColors.FromRgb(96, 92, 92, 120);
}
