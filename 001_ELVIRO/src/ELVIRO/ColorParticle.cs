using SDL2;

namespace ELVIRO;

// A short-lived coloured shape with velocity and gravity; its colour and size are
// interpolated over its lifetime, and it fades over the effect's final FadeOutTicks ticks.
public class ColorParticle : Effect
{
    public PrimitiveShape Shape;
    public float VX;
    public float VY;
    public float Gravity;
    public SDL.SDL_Color StartColor;
    public SDL.SDL_Color EndColor;

    // Size in pixels: the side length for Rect, the bar length for Line. Point always
    // draws 1x1.
    public float StartSize;
    public float EndSize;

    public ColorParticle(PrimitiveShape shape, float x, float y, float vx, float vy,
        float gravity, int life, SDL.SDL_Color color, float size = 4f) : base(x, y, life)
    {
        Shape = shape;
        VX = vx;
        VY = vy;
        Gravity = gravity;
        StartColor = color;
        EndColor = color;
        StartSize = size;
        EndSize = size;
    }

    /// <summary>
    /// Age over Life, capped at 1. Age 15 of Life 60 gives 0.25. A Life of 0 or less jumps straight
    /// to the end values.
    /// </summary>
    private float LifeFraction => Life > 0 ? Math.Min(1f, (float)Age / Life) : 1f;

    // The size to draw this tick, interpolated between the start and end sizes over the
    // particle's lifetime.
    public float CurrentSize => StartSize + (EndSize - StartSize) * LifeFraction;

    // The colour to draw this tick: each channel and the alpha are interpolated between
    // the start and end colours over the particle's lifetime, then the alpha is scaled
    // by FadeAlpha so the end-of-life fade applies on top.
    public SDL.SDL_Color CurrentColor
    {
        get
        {
            float t = LifeFraction;
            byte r = Lerp(StartColor.r, EndColor.r, t);
            byte g = Lerp(StartColor.g, EndColor.g, t);
            byte b = Lerp(StartColor.b, EndColor.b, t);
            byte a = Lerp(StartColor.a, EndColor.a, t);
            byte fade = FadeAlpha;
            if (fade < 255)
                a = (byte)(a * fade / 255);
            return new SDL.SDL_Color { r = r, g = g, b = b, a = a };
        }
    }

    private static byte Lerp(byte from, byte to, float t)
        => (byte)(from + (to - from) * t);

    protected override void OnUpdate()
    {
        // Gravity changes VY before the move, so even the first update travels with the
        // accelerated speed.
        VY += Gravity;
        X += VX;
        Y += VY;
    }

    // Draws at the particle's world position, offset by the scroll position.
    public override void Draw(int scrollX, int scrollY)
    {
        if (Finished) return;

        SDL.SDL_Color color = CurrentColor;
        // A colour that has fully faded draws nothing, which also skips the circle's per-row work.
        if (color.a == 0) return;

        switch (Shape)
        {
            case PrimitiveShape.Point:
                Renderer.Instance.FillRect((int)Math.Round(X) - scrollX, (int)Math.Round(Y) - scrollY, 1, 1, color);
                return;
            case PrimitiveShape.Line:
                DrawLineShape(scrollX, scrollY, color);
                return;
            case PrimitiveShape.Circle:
                DrawCircleShape(scrollX, scrollY, color);
                return;
            // Rect and any unlisted shape both draw as a centred square.
            default:
                DrawRectShape(scrollX, scrollY, color);
                return;
        }
    }

    private void DrawRectShape(int scrollX, int scrollY, SDL.SDL_Color color)
    {
        int size = (int)Math.Round(CurrentSize);
        if (size <= 0) return;
        // The square is centred on X and Y. Size 4 at X = 10 puts its left edge at 8.
        int x = (int)Math.Round(X - size / 2f) - scrollX;
        int y = (int)Math.Round(Y - size / 2f) - scrollY;
        Renderer.Instance.FillRect(x, y, size, size, color);
    }

    // A disc of diameter CurrentSize, drawn as one horizontal span per row.
    private void DrawCircleShape(int scrollX, int scrollY, SDL.SDL_Color color)
    {
        float radius = CurrentSize / 2f;
        // With a diameter of 1 or less the rows would be empty, so a square is drawn instead.
        if (radius <= 0.5f) { DrawRectShape(scrollX, scrollY, color); return; }
        int top = (int)Math.Round(Y - radius), bottom = (int)Math.Round(Y + radius);
        for (int row = top; row < bottom; row++)
        {
            // Each row is measured at its pixel centre, which keeps the disc symmetric about Y.
            float dy = row + 0.5f - Y;
            float half = (float)Math.Sqrt(Math.Max(0f, radius * radius - dy * dy));
            int x0 = (int)Math.Round(X - half), x1 = (int)Math.Round(X + half);
            if (x1 > x0) Renderer.Instance.FillRect(x0 - scrollX, row - scrollY, x1 - x0, 1, color);
        }
    }

    // A bar of length CurrentSize centred on the particle, along its travel direction,
    // or horizontal while it is not moving.
    private void DrawLineShape(int scrollX, int scrollY, SDL.SDL_Color color)
    {
        float vectorSpeed = (float)Math.Sqrt(VX * VX + VY * VY);
        // Below this speed the direction is undefined, and dividing would blow up. A resting
        // particle draws horizontally.
        float ux = vectorSpeed > 0.0001f ? VX / vectorSpeed : 1f;
        float uy = vectorSpeed > 0.0001f ? VY / vectorSpeed : 0f;

        float half = CurrentSize / 2f;
        int x0 = (int)Math.Round(X - ux * half) - scrollX;
        int y0 = (int)Math.Round(Y - uy * half) - scrollY;
        int x1 = (int)Math.Round(X + ux * half) - scrollX;
        int y1 = (int)Math.Round(Y + uy * half) - scrollY;

        Renderer.Instance.DrawLine(x0, y0, x1, y1, color);
    }
}
