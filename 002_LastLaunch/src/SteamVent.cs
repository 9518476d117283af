namespace LastLaunch;

using System.Drawing;
using ELVIRO;
using SDL2;

/// <summary>
/// A vent throwing out steam: a burst, then a rest of random length. A few
/// soft puffs warn before it blows, and it scalds only at high pressure.
/// </summary>
public sealed class SteamVent
{
    public const int BurstTicks = 105; // a touch under half the cycle - the gap is real
    public const int MinRest = 90;
    public const int MaxRest = 150;
    public const int RampTicks = 12;   // ticks to reach full pressure
    public const int FadeTicks = 18;   // and how long it takes to die down at the end
    public const int WarnTicks = 40;    // a lick of steam warns before it blows
    public const float Damage = 12f;
    public const int Reach = 34;                                   // along the pipe
    public const int CoreWidth = 10;                               // and across it

    public static readonly SDL.SDL_Color Colour = SDLColors.FromRgb(226, 232, 238, 150);

    private readonly Random _random;
    private readonly float _dirX;   // which way the pipe's mouth faces - unit-ish,
    private readonly float _dirY;   // one component being zero
    private readonly int _burst;
    private readonly Timing _restTime;
    private int _tick;
    private int _rest;

    public SteamVent(PointF origin, int dirX, int dirY, Random random, int? burst = null, Timing? rest = null, int? start = null)
    {
        // Thirty is RampTicks plus FadeTicks, the shortest burst that still reaches full pressure.
        // At 30, tick 11 gives up = 12/12 and down = 19/18.
        this._burst = Math.Max(30, burst ?? BurstTicks);
        this._restTime = rest ?? new Timing(MinRest, MaxRest);
        this.Origin = origin;
        this._dirX = dirX;
        this._dirY = dirY;
        this._random = random;
        this._rest = this._restTime.Next(random);
        if (start is int warmup)
        {
            // A given start is the number of ticks until the next burst.
            this._rest = Math.Max(this._rest, warmup);
            // Rest is raised to at least the warm-up, so the vent starts resting, not mid-burst.
            // With burst 105, rest 120 and start 30, tick is 195; the 30th update reaches 225 and
            // wraps to 0.
            this._tick = this._burst + this._rest - warmup;
        }
        else
        {
            // A random phase keeps neighbouring vents from blowing in step.
            this._tick = random.Next(this._burst + this._rest);
        }
    }

    /// <summary>Where it comes out of the wall - the centreline-ish of its pipe.</summary>
    public PointF Origin { get; }

    /// <summary>Close enough to make a fuss about - the screen, padded.</summary>
    public Rectangle ActiveArea => new((int)this.Origin.X - 60, (int)this.Origin.Y - 140, 120, 190);

    public bool Blowing => this._tick < this._burst;

    /// <summary>
    /// How hard it is blowing right now, 0-1: ramping up over the first ticks
    /// and dying down over the last.
    /// </summary>
    public float Pressure
    {
        get
        {
            if (this._tick >= this._burst)
            {
                return 0;
            }

            // Tick 0 already gives 1/12 and the last tick 1/18, so pressure is never zero inside a
            // burst.
            float up = Math.Min(1, (this._tick + 1) / (float)RampTicks);
            float down = Math.Min(1, (this._burst - this._tick) / (float)FadeTicks);
            // With the defaults, pressure is 0.5 or more from tick 5 ((5+1)/12) to tick 96
            // ((105-96)/18). That is the window in which Scalds bites.
            return Math.Min(up, down);
        }
    }

    /// <summary>The stream of it, as a box - its collision, not its look.</summary>
    public Rectangle Core
    {
        get
        {
            int x = (int)this.Origin.X;
            int y = (int)this.Origin.Y;
            int w = CoreWidth;
            int half = w / 2;
            if (this._dirY < 0)
            {
                return new Rectangle(x - half, y - Reach, w, Reach); // reaches up
            }
            if (this._dirY > 0)
            {
                return new Rectangle(x - half, y, w, Reach);
            }
            if (this._dirX < 0)
            {
                return new Rectangle(x - Reach, y - half, Reach, w);
            }

            // With both direction components zero, this falls through to a rightward box.
            return new Rectangle(x, y - half, Reach, w);
        }
    }

    /// <summary>
    /// Whether a sprite is in the stream while it blows at half pressure or more.
    /// </summary>
    public bool Scalds(Rectangle who) => this.Pressure >= 0.5f && this.Core.IntersectsWith(who);

    public void Update(EffectSystem effects, Room room, bool nearScreen)
    {
        // The cycle is burst + rest ticks. A new rest is drawn at each wrap, so the gaps vary from
        // burst to burst.
        if (++this._tick >= this._burst + this._rest)
        {
            this._tick = 0;
            this._rest = this._restTime.Next(this._random);
        }

        // The hiss of it, as each burst starts.
        if (this._tick == 0)
        {
            // This comes before the off-screen return, so every vent hisses, seen or not.
            Sfx.PlayAt("steam", this.Origin);
        }

        // Off screen, the timing still runs - the puffs are just not shown.
        if (!nearScreen)
        {
            return;
        }

        float pressure = this.Pressure;

        // The harder it blows, the more it puffs, and the faster.
        if (pressure > 0)
        {
            // At 0.5 pressure or more, the chance pressure * 2 is certain, so there is one puff
            // every tick. Only near full pressure does it rise to two or three.
            int puffs = pressure >= 0.99f ? 2 + this._random.Next(2) : this._random.NextDouble() < pressure * 2 ? 1 : 0;
            for (int i = 0; i < puffs; i++)
            {
                this.Puff(effects, room, (2.6f + (float)this._random.NextDouble() * 0.9f) * (0.4f + 0.6f * pressure), 0.25f,
                    this._random.Next(45, 75), Colour, 2, 10 + this._random.Next(5));
            }

            return;
        }

        // A lick of it before the main burst: soft puffs in the last ticks of
        // the rest warn a body, but do not bite.
        if (this._tick >= this._burst + this._rest - WarnTicks && this._random.Next(7) == 0)
        {
            SDL.SDL_Color soft = new() { r = Colour.r, g = Colour.g, b = Colour.b, a = 90 };
            this.Puff(effects, room, 0.5f + (float)this._random.NextDouble() * 0.4f, 0.5f,
                this._random.Next(25, WarnTicks), soft, 2, 6);
        }
    }

    private void Puff(EffectSystem effects, Room room, float speed, float spread, int life, SDL.SDL_Color colour, float startSize, float endSize)
    {
        // Spread is in radians either side of the mouth's facing; 0.25 is about 14 degrees.
        double angle = Math.Atan2(this._dirY, this._dirX) + (this._random.NextDouble() * 2.0 - 1.0) * spread;

        // Each puff a shade off its neighbours, or a cloud of them moves as one.
        int v = this._random.Next(-10, 11);
        SDL.SDL_Color shade = new()
        {
            r = (byte)Math.Clamp(colour.r + v, 0, 255),
            g = (byte)Math.Clamp(colour.g + v, 0, 255),
            b = (byte)Math.Clamp(colour.b + v, 0, 255),
            a = colour.a,
        };

        effects.Add(new SteamPuff(room, this.Origin.X + (float)(this._random.NextDouble() - 0.5), this.Origin.Y + (float)(this._random.NextDouble() - 0.5),
            (float)Math.Cos(angle) * speed, (float)Math.Sin(angle) * speed, life, shade, startSize, endSize));
    }
}
