namespace LastLaunch;

using ELVIRO;
using SDL2;

/// <summary>
/// One puff of steam off a vent. It drifts on the air, puffs up as it goes,
/// thins out to nothing - and rises a touch, since steam is hot.
/// </summary>
public sealed class SteamPuff : ColorParticle
{
    public const float Drag = 0.92f;    // speed lost a tick
    public const float Buoyancy = 0.035f; // upward pull a tick, which the drag then takes back a little

    private readonly Room _room;

    public SteamPuff(Room room, float x, float y, float vx, float vy, int life, SDL.SDL_Color color, float startSize, float endSize)
        : base(PrimitiveShape.Rect, x, y, vx, vy, 0, life, color, startSize)
    {
        this._room = room;
        this.EndSize = endSize;

        // Fades to nothing on its way out.
        this.EndColor = new SDL.SDL_Color { r = color.r, g = color.g, b = color.b, a = 0 };
    }

    protected override void OnUpdate()
    {
        this.VX *= Drag;
        // Y grows downward, so subtracting lifts the puff. Left alone it settles where v = 0.92v -
        // 0.035, a rise of about 0.44 a tick.
        this.VY = this.VY * Drag - Buoyancy;

        // A wall stops the drift. Keeps the steam out of the solid stuff entirely.
        float margin = this.CurrentSize / 2; // stay outside the rim, not just the centre
        // The rim tested is the one it is heading for, checked where it will be after this tick's
        // move.
        float edge = this.VY < 0 ? this.Y - margin : this.Y + margin;
        if (this._room.IsSolidPoint(this.X, edge + this.VY))
        {
            if (this.VY < 0)
            {
                // A ceiling it rolls along under.
                this.VY = 0;
                // Along the ceiling it gains a little sideways speed. A puff with no sideways
                // speed goes right.
                this.VX += this.VX >= 0 ? 0.02f : -0.02f;
            }
            else
            {
                this.VY = -this.VY * 0.2f; // and on the deck it makes a poor bounce
            }
        }

        // Sideways is tested at the centre height only. On a hit X stays put and the puff turns
        // back at 30% of its speed.
        float across = this.X + this.VX;
        if (this._room.IsSolidPoint(across, this.Y))
        {
            this.VX = -this.VX * 0.3f;
        }
        else
        {
            this.X = across;
        }

        // After a ceiling hit VY is zero here, so the puff holds its height.
        this.Y += this.VY;
    }

    // Steam is a rounded thing, so it is drawn as a plus with cut corners
    // at half the alpha of its colour.
    public override void Draw(int scrollX, int scrollY)
    {
        if (this.Finished)
        {
            return;
        }

        SDL.SDL_Color colour = this.CurrentColor;
        if (colour.a == 0)
        {
            return;
        }

        int size = Math.Max(2, (int)Math.Round(this.CurrentSize));
        // With size 8 the arm is 2, giving an 8x4 bar across and a 4x8 bar down.
        int arm = Math.Max(1, size / 4); // the cut corners - what makes the plus round
        SDL.SDL_Color lighter = new() { r = colour.r, g = colour.g, b = colour.b, a = (byte)(colour.a / 2) };
        int left = (int)Math.Round(this.X) - scrollX - size / 2;
        int top = (int)Math.Round(this.Y) - scrollY - size / 2;
        Renderer.Instance.FillRect(left, top + arm, size, size - arm * 2, lighter);
        Renderer.Instance.FillRect(left + arm, top, size - arm * 2, size, lighter);
    }
}
