using SDL2;

namespace ELVIRO;

/// <summary>
/// Spawns <see cref="ColorParticle"/>s at a steady rate from an area, with ranges for direction, speed
/// and lifetime, and optional colour and size interpolation over each particle's life — the common
/// engine patterns for trails, rain, smoke, sparkles and explosions.
/// </summary>
public sealed class Emitter
{
    private readonly EffectSystem _effects;
    private readonly Random _random;
    private float _accumulator;

    /// <summary>World position of the emitter's centre.</summary>
    public float X = 0f;
    public float Y = 0f;

    /// <summary>
    /// Width and height of the area particles spawn in, centred on X, Y.
    /// </summary>
    public float AreaWidth = 0f;
    public float AreaHeight = 0f;

    /// <summary>Particles spawned every tick. Fractions accumulate; 0.5 spawns one every two ticks.</summary>
    public float Rate;
    public bool Enabled = true;

    /// <summary>Direction of travel in radians and the half-width of the spread either side of it.</summary>
    public float DirectionAngle;

    public float SpreadAngle;
    public float MinSpeed = 0f;
    public float MaxSpeed;
    public float Gravity = 0f;

    public int MinLife = 30;
    public int MaxLife = 30;

    public PrimitiveShape Shape;

    public SDL.SDL_Color StartColor = SDLColors.FromRgb(255, 255, 255, 255);
    public SDL.SDL_Color EndColor = SDLColors.FromRgb(255, 255, 255, 255);

    /// <summary>Pixel size a particle is born at and grows or settles to by the end of its life.</summary>
    public float StartSize = 4f;

    public float EndSize = 4f;
    public int FadeOutTicks = 0;

    public Emitter(EffectSystem effects, Random? random = null)
    {
        _effects = effects ?? throw new ArgumentNullException(nameof(effects));
        _random = random ?? new Random();
    }

    /// <summary>Spawns any particles due this tick; call once per update.</summary>
    public void Update()
    {
        if (!Enabled || Rate <= 0f)
            return;

        _accumulator += Rate;
        while (_accumulator >= 1f)
        {
            _accumulator -= 1f;
            SpawnOne();
        }
    }

    /// <summary>Spawns a single particle immediately, ignoring the rate.</summary>
    public ColorParticle SpawnOne()
    {
        float px = X + (AreaWidth > 0f ? ((float)_random.NextDouble() - 0.5f) * AreaWidth : 0f);
        float py = Y + (AreaHeight > 0f ? ((float)_random.NextDouble() - 0.5f) * AreaHeight : 0f);

        double angle = DirectionAngle + ((_random.NextDouble() * 2 - 1) * SpreadAngle);
        float speed = MinSpeed + (float)_random.NextDouble() * (MaxSpeed - MinSpeed);
        int life = MaxLife <= MinLife ? MinLife : _random.Next(MinLife, MaxLife + 1);

        var particle = new ColorParticle(Shape, px, py,
            (float)Math.Cos(angle) * speed, (float)Math.Sin(angle) * speed,
            Gravity, Math.Max(1, life), StartColor, StartSize);
        particle.EndColor = EndColor;
        particle.EndSize = EndSize;
        particle.FadeOutTicks = FadeOutTicks;
        return _effects.Add(particle);
    }
}
