/*
 * Keeps a capped, insertion-ordered list of effects, advancing them each tick and dropping any
 * that report Finished. Every new effect goes through Add, which appends it and then trims the
 * oldest entries beyond MaxEffects; the helper methods only build Particle, ColorParticle or
 * FloatingText instances and hand them to Add. Update compacts the list in place and, while it
 * runs, makes Add throw. Draw walks the list from oldest to newest.
 */
using SDL2;

namespace ELVIRO;

/// <summary>
/// Owns and updates visual effects (particles, floating text, flashes, debris).
/// </summary>
public sealed class EffectSystem
{
    private readonly List<Effect> _effects = new();
    private readonly Random _random = new();
    private int _maxEffects = 512;
    /// <summary>
    /// Set only while Update runs; Add refuses to run then because its trim removes from the front
    /// and would shift the indices the read/write loop relies on.
    /// </summary>
    private bool _updating;

    public int Count => _effects.Count;

    /// <summary>
    /// Maximum simultaneous effects. Once reached, the oldest effects are discarded.
    /// </summary>
    public int MaxEffects
    {
        get => _maxEffects;
        set
        {
            if (value < 1)
                throw new ArgumentOutOfRangeException(nameof(value), "MaxEffects must be at least 1.");
            _maxEffects = value;
            // Lowering the cap discards the oldest effects at once, e.g. 512 live effects and a
            // new cap of 100 removes the first 412.
            TrimToMax();
        }
    }

    public IReadOnlyList<Effect> Effects => _effects;

    /// <summary>
    /// Adds an effect. If the system is at its capacity the earliest effect is removed.
    /// </summary>
    public T Add<T>(T effect) where T : Effect
    {
        if (effect is null)
            throw new ArgumentNullException(nameof(effect));
        if (_updating)
            throw new InvalidOperationException("Effects cannot be added while the system is updating.");

        // Appending keeps index 0 as the oldest effect, which is what TrimToMax removes first.
        _effects.Add(effect);
        TrimToMax();
        return effect;
    }

    public Particle AddParticle(SpriteBase sprite, float x, float y,
                                float vx, float vy, float gravity, int life)
        => Add(new Particle(sprite, x, y, vx, vy, gravity, life));

    public ColorParticle AddColorParticle(PrimitiveShape shape, float x, float y,
                                          float vx, float vy, float gravity, int life,
                                          SDL.SDL_Color color, float size = 4f)
        => Add(new ColorParticle(shape, x, y, vx, vy, gravity, life, color, size));

    /// <summary>
    /// Plays a sprite sheet once, one frame per ticksPerFrame ticks.
    /// </summary>
    public Particle AddAnimation(SpriteBase sprite, float x, float y, int ticksPerFrame)
    {
        if (sprite is null)
            throw new ArgumentNullException(nameof(sprite));
        if (ticksPerFrame < 1)
            throw new ArgumentOutOfRangeException(nameof(ticksPerFrame),
                "Each frame must be shown for at least one tick.");

        // Life covers every frame exactly once, e.g. 6 frames at 4 ticks per frame gives 24 ticks;
        // a sprite reporting no frames still lives for one frame's worth.
        var p = new Particle(sprite, x, y, 0f, 0f, 0f,
                             Math.Max(1, sprite.FrameCount) * ticksPerFrame);
        p.TicksPerFrame = ticksPerFrame;
        return Add(p);
    }

    public FloatingText AddText(TtfFont font, string text, float x, float y,
                                SDL.SDL_Color color, int life = 45,
                                float vy = -1f, bool shadow = true)
    {
        var t = new FloatingText(font, text, x, y, color, life);
        t.VY = vy;
        t.Shadow = shadow;
        return Add(t);
    }

    /// <summary>
    /// Spawns particles radiating evenly from a position with randomised speed.
    /// </summary>
    public void Burst(SpriteBase sprite, float x, float y, int count,
                      float minSpeed, float maxSpeed, float gravity, int life,
                      Random? random = null, int fadeOutTicks = 0)
    {
        if (count < 1)
            throw new ArgumentOutOfRangeException(nameof(count), "A burst needs at least one particle.");
        if (maxSpeed < minSpeed)
            throw new ArgumentOutOfRangeException(nameof(maxSpeed), "maxSpeed must not be below minSpeed.");

        var rnd = random ?? _random;
        // A random base angle rotates the whole ring, and each particle is offset by a full turn
        // divided by count, so 4 particles leave 90 degrees apart.
        double baseAngle = rnd.NextDouble() * Math.PI * 2;

        for (int i = 0; i < count; i++)
        {
            double a = baseAngle + Math.PI * 2 * i / count;
            // NextDouble is in [0, 1), so speed falls in [minSpeed, maxSpeed), equal to minSpeed
            // when both are the same.
            float speed = minSpeed + (float)(rnd.NextDouble() * (maxSpeed - minSpeed));
            var p = AddParticle(sprite, x, y,
                                (float)Math.Cos(a) * speed,
                                (float)Math.Sin(a) * speed,
                                gravity, life);
            // Applied after Add, so a particle trimmed away by the cap in this same loop still
            // gets the value but is no longer drawn.
            p.FadeOutTicks = fadeOutTicks;
        }
    }

    public void Burst(PrimitiveShape shape, float x, float y, int count,
                      float minSpeed, float maxSpeed, float gravity, int life,
                      SDL.SDL_Color color, float size = 4f,
                      Random? random = null, int fadeOutTicks = 0)
    {
        if (count < 1)
            throw new ArgumentOutOfRangeException(nameof(count), "A burst needs at least one particle.");
        if (maxSpeed < minSpeed)
            throw new ArgumentOutOfRangeException(nameof(maxSpeed), "maxSpeed must not be below minSpeed.");

        // Same ring layout and speed range as the sprite overload, using coloured shapes instead
        // of sprites.
        var rnd = random ?? _random;
        double baseAngle = rnd.NextDouble() * Math.PI * 2;

        for (int i = 0; i < count; i++)
        {
            double a = baseAngle + Math.PI * 2 * i / count;
            float speed = minSpeed + (float)(rnd.NextDouble() * (maxSpeed - minSpeed));
            var p = AddColorParticle(shape, x, y,
                                     (float)Math.Cos(a) * speed,
                                     (float)Math.Sin(a) * speed,
                                     gravity, life, color, size);
            p.FadeOutTicks = fadeOutTicks;
        }
    }

    public void Update()
    {
        // Count is taken before the loop; read scans every effect while write packs survivors at
        // the front in their original order, e.g. with 5 effects where the 2nd and 4th finish, the
        // other three end up at 0 to 2.
        int count = _effects.Count;
        int read = 0, write = 0;

        _updating = true;
        try
        {
            while (read < count)
            {
                var e = _effects[read++];
                e.Update();
                if (!e.Finished)
                    _effects[write++] = e;
            }
        }
        finally
        {
            // The effect whose Update threw has already been passed by read, so it is not carried
            // over.
            _updating = false;
            // If we hit an exception, keep the effects we have not got to yet.
            while (read < count)
                _effects[write++] = _effects[read++];

            // Removes the tail slots left behind after compaction, in the example above
            // RemoveRange(3, 2).
            if (write < count)
                _effects.RemoveRange(write, count - write);
        }
    }

    public void Draw(int scrollX = 0, int scrollY = 0)
    {
        // Effects are drawn oldest first, so newer ones are drawn after older ones.
        for (int i = 0; i < _effects.Count; i++)
            _effects[i].Draw(scrollX, scrollY);
    }

    public void Clear() => _effects.Clear();

    private void TrimToMax()
    {
        // A positive excess means the list is over the cap by that many, always counted from the
        // oldest end.
        int excess = _effects.Count - _maxEffects;
        if (excess > 0)
            _effects.RemoveRange(0, excess);
    }
}
