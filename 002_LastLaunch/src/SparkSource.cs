namespace LastLaunch;

using System.Drawing;
using ELVIRO;
using SDL2;

/// <summary>
/// A switch tower, the spark sibling of a <see cref="SteamVent"/>.
/// (It throws sparks instead of steam, and that is nearly everything.)
/// </summary>
public sealed class SparkSource
{
    private const int MinInterval = 110;
    private const int MaxInterval = 330;

    private static readonly SDL.SDL_Color WhiteHot = SDLColors.FromRgb(255, 248, 210); // the core of the pop
    private static readonly SDL.SDL_Color BlueHot = SDLColors.FromRgb(200, 230, 255); // the edge of it
    private static readonly SDL.SDL_Color Cooled = SDLColors.FromRgb(190, 60, 24); // a throw dies rust-orange
    private static readonly SDL.SDL_Color FlashCore = SDLColors.FromRgb(240, 250, 255);
    private static readonly SDL.SDL_Color FlashEdge = SDLColors.FromRgb(120, 200, 255, 0);

    private const float CrackleChance = 0.35f;

    private readonly Random _random;
    private readonly Timing _every;
    private int _timer;
    private int _crackle;

    public SparkSource(PointF position, Random random, Timing? every = null, int? start = null)
    {
        this.Position = position;
        this._random = random;
        this._every = every ?? new Timing(MinInterval, MaxInterval);
        // The floor of 21 keeps the upper bound above 20, so the range is valid even with a short
        // timing. The bound is exclusive, so the first pop comes 20 or more ticks in.
        this._timer = start ?? random.Next(20, Math.Max(21, this._every.Max));
    }

    /// <summary>Where the sparks come from.</summary>
    public PointF Position { get; }

    /// <summary>Close enough to make a fuss about - the screen, padded.</summary>
    public Rectangle ActiveArea => new((int)this.Position.X - 48, (int)this.Position.Y - 8, 96, 200);

    public void Update(EffectSystem effects, Room room, bool nearScreen)
    {
        // Counts down every tick; a pop comes when it reaches zero and the timer is drawn again.
        if (--this._timer <= 0)
        {
            this._timer = this._every.Next(this._random);
            if (this._random.NextDouble() < CrackleChance)
            {
                // A crackle follows 5 to 11 ticks later. A new pop can replace one still pending.
                this._crackle = this._random.Next(5, 12);
            }

            // Away from the screen it only plays the sound, with no particles.
            if (nearScreen)
            {
                this.Pop(effects, room, this._random.Next(10, 19));
            }
            else
            {
                Sfx.PlayAt("electricspark", this.Position);
            }
        }

        // A weaker crackle a beat or two later.
        if (this._crackle > 0 && --this._crackle == 0)
        {
            if (nearScreen)
            {
                this.Pop(effects, room, this._random.Next(4, 9));
            }
            else
            {
                Sfx.PlayAt("electricspark", this.Position);
            }
        }
    }

    private void Pop(EffectSystem effects, Room room, int count)
    {
        Sfx.PlayAt("electricspark", this.Position);

        // The core of it, which has no life to speak of - just lit.
        effects.Add(new ColorParticle(PrimitiveShape.Rect, this.Position.X, this.Position.Y + 2, 0, 0, 0, 7, FlashCore, 8)
        {
            EndColor = FlashEdge,
            EndSize = 1,
        });

        for (int i = 0; i < count; i++)
        {
            // Around straight down, with enough wander that no two pops are alike.
            double angle = Math.PI / 2 + (this._random.NextDouble() * 2.0 - 1.0) * 1.8;
            // Speeds run from 0.6 to 2.4.
            float speed = 0.6f + (float)this._random.NextDouble() * 1.8f;

            // White at the heart of it; about one in three catches the blue edge.
            SDL.SDL_Color hot = this._random.NextDouble() < 0.3 ? BlueHot : WhiteHot;
            effects.Add(new Spark(room, this.Position.X, this.Position.Y + 1,
                (float)Math.Cos(angle) * speed, (float)Math.Sin(angle) * speed,
                this._random.Next(55, MinInterval), hot, Cooled));
        }
    }
}
