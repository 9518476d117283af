using SDL2;

namespace ELVIRO;

/// <summary>
/// Sprite-based effect that moves and optionally steps through the frames of its
/// sprite sheet, which is how simple animations such as explosions are played.
/// </summary>
public class Particle : Effect
{
    public readonly SpriteBase Sprite;
    public float VX;
    public float VY;
    public float Gravity;

    /// <summary>
    /// Frame advances every <see cref="TicksPerFrame"/> ticks (0 = no animation).
    /// </summary>
    public int TicksPerFrame;

    /// <summary>
    /// When true the animation loops instead of ending on its last frame.
    /// </summary>
    public bool LoopFrames;

    public Particle(SpriteBase sprite, float x, float y,
                    float vx, float vy, float gravity, int life)
        : base(x, y, life)
    {
        Sprite = sprite ?? throw new ArgumentNullException(nameof(sprite));
        VX = vx;
        VY = vy;
        Gravity = gravity;
    }

    /// <summary>
    /// Frame shown at the current age. Without animation this is the first frame.
    /// </summary>
    public int Frame
    {
        get
        {
            int frames = Sprite.FrameCount;
            if (TicksPerFrame <= 0 || frames <= 1)
                return 0;

            int step = Age / TicksPerFrame;
            return LoopFrames ? step % frames : Math.Min(step, frames - 1);
        }
    }

    protected override void OnUpdate()
    {
        VY += Gravity;
        X += VX;
        Y += VY;
    }

    public override void Draw(int scrollX, int scrollY)
    {
        if (Finished)
            return;

        byte alpha = FadeAlpha;
        if (alpha == 0)
            return;

        Sprite.CurrentFrame = Frame;

        // Floor keeps the centred position on the whole pixel so sprites do not blur between frames.
        int drawX = (int)Math.Floor(X - Sprite.Width / 2f) - scrollX;
        int drawY = (int)Math.Floor(Y - Sprite.Height / 2f) - scrollY;

        if (alpha == 255)
        {
            Sprite.DrawAt(drawX, drawY);
            return;
        }

        byte previous = Sprite.Alpha;
        Sprite.Alpha = alpha;
        Sprite.DrawAt(drawX, drawY);
        Sprite.Alpha = previous;
    }
}

/// <summary>
/// Rising, fading text used for damage numbers and pickup messages.
/// </summary>
public class FloatingText : Effect
{
    public TtfFont Font;
    public string Text;
    public SDL.SDL_Color Color;
    public float VX;
    public float Gravity;
    public bool Shadow = true;
    public bool Centered = true;

    public FloatingText(TtfFont font, string text, float x, float y,
                        SDL.SDL_Color color, int life = 45)
        : base(x, y, life)
    {
        Font = font;
        Text = text ?? string.Empty;
        Color = color;
    }

    /// <summary>
    /// Upward speed in pixels per tick (negative rises).
    /// </summary>
    public float VY = -1f;

    protected override void OnUpdate()
    {
        VY += Gravity;
        X += VX;
        Y += VY;
    }

    public override void Draw(int scrollX, int scrollY)
    {
        if (Font == null || Finished)
            return;

        byte alpha = FadeAlpha;
        if (alpha == 0)
            return;

        SDL.SDL_Color color = Color;
        color.a = (byte)(color.a * alpha / 255);

        int drawX = (int)X - scrollX;
        int drawY = (int)Y - scrollY;

        if (Shadow)
            Font.DrawTextShadowed(Text, drawX, drawY, color, Centered);
        else
            Font.DrawText(Text, drawX, drawY, color, Centered);
    }
}
