namespace LastLaunch;

using ELVIRO;
using SDL2;

/// <summary>
/// One spark thrown off by a fizzing junction. It falls, bounces a couple of
/// times, then comes to rest as a fading square of light.
/// </summary>
public sealed class Spark : ColorParticle
{
    public const float SparkGravity = 0.12f;
    private const float MaxFall = 3.5f;
    private const float Bounce = 0.3f; // what survives of the speed at a bounce
    private const int MaxBounces = 2;  // then it is done

    private readonly Room _room;
    private int _bounces;
    private bool _resting;

    public Spark(Room room, float x, float y, float vx, float vy, int life, SDL.SDL_Color hot, SDL.SDL_Color cool)
        : base(PrimitiveShape.Circle, x, y, vx, vy, SparkGravity, life, hot, 5)
    {
        this._room = room;
        this.EndColor = cool;
        this.EndSize = 1.5f;
        this.FadeOutTicks = 18;
    }

    protected override void OnUpdate()
    {
        // On the deck it slides to a stop rather than bouncing for ever.
        if (this._resting)
        {
            // Once resting it has no gravity and keeps its height. Its sideways speed loses a
            // fifth each tick.
            this.VX *= 0.8f;
            this.X += this.VX;
            return;
        }

        // Fall speed is capped at MaxFall.
        this.VY = Math.Min(this.VY + Gravity, MaxFall);

        // Across the floor, so it never vanishes into a wall.
        float across = this.X + this.VX;
        // A wall reverses and damps the sideways speed, and the spark stays where it was this
        // tick.
        if (this._room.IsSolidPoint(across, this.Y))
        {
            this.VX = -this.VX * Bounce;
        }
        else
        {
            this.X = across;
        }

        // Against the floor: a bounce or two, then it rests.
        float below = this.Y + this.VY;
        // Only a falling spark is tested for a floor. It is set half a pixel above the surface.
        if (this.VY > 0 && this._room.FloorBetween(this.X, this.Y, below, out int surface))
        {
            this.Y = surface - 0.5f;
            // It bounces only when falling fast enough and fewer than two bounces are done.
            // Falling at 2 it bounces up at 0.6.
            if (this.VY > 0.8f && this._bounces < MaxBounces)
            {
                this.VY = -this.VY * Bounce;
                this.VX *= 0.6f;
                this._bounces++;
            }
            else
            {
                this.VY = 0;
                this._resting = true;
                this.Shape = PrimitiveShape.Rect; // a square of light, now it is down
            }
        }
        else if (this.VY < 0 && this._room.IsSolidPoint(this.X, below))
        {
            // A ceiling stops the rise; gravity brings it down on the next tick.
            this.VY = 0;
        }
        else
        {
            this.Y = below;
        }
    }
}
