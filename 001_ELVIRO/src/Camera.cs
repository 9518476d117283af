using System.Drawing;
using SDL2;

namespace ELVIRO;

/// <summary>
/// A scrolling view over a world larger than the screen. Position is held as a
/// centre point so the view can be clamped to world bounds and optionally shaken,
/// while <see cref="ScrollX"/>/<see cref="ScrollY"/> provide the pixel offset the
/// renderer uses to draw world objects at screen coordinates.
/// </summary>
public sealed class Camera
{
    private float _smoothing = 0.15f;
    private float _lookAheadSmoothing = 0.05f;
    private float _look;

    private float _shakeMagnitude;
    private int _shakeTicks;
    private int _shakeTotal;

    private int _worldWidth;
    private int _worldHeight;

    public System.Random Random { get; set; } = new();

    /// <summary>World width shown on screen.</summary>
    public int ViewWidth { get; private set; }

    /// <summary>World height shown on screen.</summary>
    public int ViewHeight { get; private set; }

    /// <summary>True when world bounds are set and the camera stops at them.</summary>
    public bool HasBounds { get; private set; }

    /// <summary>World width in pixels; 0 when <see cref="HasBounds"/> is false.</summary>
    public int WorldWidth => _worldWidth;

    /// <summary>World height in pixels; 0 when <see cref="HasBounds"/> is false.</summary>
    public int WorldHeight => _worldHeight;

    /// <summary>Centre of the view in world pixels.</summary>
    public float CenterX { get; set; }

    /// <summary>Centre of the view in world pixels.</summary>
    public float CenterY { get; set; }

    /// <summary>How quickly the camera catches its target. 1 snaps, small values drift.</summary>
    public float Smoothing
    {
        get => _smoothing;
        set
        {
            if (value < 0f || value > 1f)
                throw new ArgumentOutOfRangeException(nameof(value), "Smoothing must be between 0 and 1.");
            _smoothing = value;
        }
    }

    /// <summary>
    /// Size of the dead zone around the target in pixels (0 = camera always eases toward target).
    /// </summary>
    public float DeadZoneWidth { get; set; } = 0f;

    public float DeadZoneHeight { get; set; } = 0f;

    /// <summary>
    /// Horizontal distance, in pixels, the view leads ahead of the target in the direction passed to <see cref="Update"/>.
    /// </summary>
    public float LookAhead { get; set; } = 0f;

    /// <summary>
    /// How quickly the look-ahead lead eases, independently of how quickly the camera tracks the target.
    /// </summary>
    public float LookAheadSmoothing
    {
        get => _lookAheadSmoothing;
        set
        {
            if (value < 0f || value > 1f)
                throw new ArgumentOutOfRangeException(nameof(value), "LookAheadSmoothing must be between 0 and 1.");
            _lookAheadSmoothing = value;
        }
    }

    /// <summary>
    /// Current shake displacement in whole pixels. Add to the camera scroll when drawing.
    /// </summary>
    public int ShakeX { get; private set; }

    public int ShakeY { get; private set; }

    public bool IsShaking => _shakeTicks > 0;

    private float _zoom = 1f;

    /// <summary>
    /// Magnifies the view, 1 is 1:1 and higher shows less of the world in more detail.</summary>
    public float Zoom
    {
        get => _zoom;
        set
        {
            if (!(value >= 1f && value <= MaxZoom))
                throw new ArgumentOutOfRangeException(nameof(value),
                    "Zoom must be between 1 and " + MaxZoom + ".");
            _zoom = value;
        }
    }

    public const float MaxZoom = 8f;

    /// <summary>World pixels the camera shows: the view size at 1:1, fewer as it zooms in.</summary>
    public int VisibleWidth => Math.Max(1, (int)Math.Round(ViewWidth / _zoom));
    public int VisibleHeight => Math.Max(1, (int)Math.Round(ViewHeight / _zoom));

    public int VisibleX => ClampScroll((int)Math.Round(CenterX) - VisibleWidth / 2, _worldWidth - VisibleWidth) + ShakeX;
    public int VisibleY => ClampScroll((int)Math.Round(CenterY) - VisibleHeight / 2, _worldHeight - VisibleHeight) + ShakeY;

    /// <summary>The world region currently on screen.</summary>
    public Rectangle VisibleRect => new(VisibleX, VisibleY, VisibleWidth, VisibleHeight);

    /// <summary>The patch of the view drawn on screen when zoomed, centred in the view.</summary>
    public Rectangle SourceRect => new(MarginX, MarginY, VisibleWidth, VisibleHeight);

    private int MarginX => (ViewWidth - VisibleWidth) / 2;
    private int MarginY => (ViewHeight - VisibleHeight) / 2;

    public int ScrollX => VisibleX - MarginX;
    public int ScrollY => VisibleY - MarginY;

    public Camera(int viewWidth, int viewHeight)
    {
        if (viewWidth < 1)
            throw new ArgumentOutOfRangeException(nameof(viewWidth), "The view must be at least 1 pixel wide.");
        if (viewHeight < 1)
            throw new ArgumentOutOfRangeException(nameof(viewHeight), "The view must be at least 1 pixel high.");

        ViewWidth = viewWidth;
        ViewHeight = viewHeight;
        CenterX = viewWidth / 2f;
        CenterY = viewHeight / 2f;
    }

    /// <summary>
    /// Sets the world size and enables clamping so the view stays inside it.
    /// </summary>
    public void SetBounds(int worldWidth, int worldHeight)
    {
        if (worldWidth < 0 || worldHeight < 0)
            throw new ArgumentOutOfRangeException(nameof(worldWidth), "The world size cannot be negative.");

        _worldWidth = worldWidth;
        _worldHeight = worldHeight;
        HasBounds = true;
    }

    /// <summary>
    /// Removes the world clamp so the camera can go anywhere.
    /// </summary>
    public void ClearBounds()
    {
        HasBounds = false;
        _worldWidth = 0;
        _worldHeight = 0;
    }

    /// <summary>
    /// Snaps straight to a point, ignoring smoothing.
    /// </summary>
    public void JumpTo(float worldX, float worldY)
    {
        CenterX = worldX;
        CenterY = worldY;
        _look = 0f;
    }

    /// <summary>
    /// Moves the camera toward a target point using <see cref="Smoothing"/> and the dead zone.
    /// Call once per tick.
    /// </summary>
    public void Update(float targetX, float targetY, float lookDirection = 0f)
    {
        float direction = Math.Max(-1f, Math.Min(1f, lookDirection));
        _look += (direction * LookAhead - _look) * _lookAheadSmoothing;

        float aimX = targetX + _look;
        float aimY = targetY;

        float halfWidth = Math.Max(0f, DeadZoneWidth) / 2f;
        float halfHeight = Math.Max(0f, DeadZoneHeight) / 2f;

        float desiredX = Math.Max(aimX - halfWidth, Math.Min(CenterX, aimX + halfWidth));
        float desiredY = Math.Max(aimY - halfHeight, Math.Min(CenterY, aimY + halfHeight));

        CenterX += (desiredX - CenterX) * _smoothing;
        CenterY += (desiredY - CenterY) * _smoothing;

        Update();
    }

    /// <summary>Refreshes the shake offset without moving the view, call once per tick.</summary>
    public void Update()
    {
        if (_shakeTicks > 0)
        {
            // Shrink the shake as it counts down so it settles instead of stopping abruptly.
            float current = _shakeMagnitude * _shakeTicks / _shakeTotal;
            ShakeX = (int)Math.Round((Random.NextDouble() * 2 - 1) * current);
            ShakeY = (int)Math.Round((Random.NextDouble() * 2 - 1) * current);
            _shakeTicks--;
        }
        else
        {
            ShakeX = 0;
            ShakeY = 0;
        }
    }

    /// <summary>
    /// Shakes the view; the strongest active shake wins.
    /// </summary>
    public void Shake(float magnitude, int ticks)
    {
        if (ticks < 1)
            throw new ArgumentOutOfRangeException(nameof(ticks), "A shake must last at least one tick.");
        if (magnitude <= 0f)
            return;

        float current = _shakeTicks > 0 ? _shakeMagnitude * _shakeTicks / _shakeTotal : 0f;
        if (magnitude >= current)
        {
            _shakeMagnitude = magnitude;
            _shakeTicks = ticks;
            _shakeTotal = ticks;
        }
    }

    public void StopShake()
    {
        _shakeTicks = 0;
        ShakeX = 0;
        ShakeY = 0;
    }

    /// <summary>
    /// Puts this camera's scroll onto a tile map.
    /// </summary>
    public void ApplyTo(BaseTileMap map)
    {
        if (map == null)
            throw new ArgumentNullException(nameof(map));
        map.SetLocation(ScrollX, ScrollY);
    }

    /// <summary>Converts a world position to a screen position.</summary>
    public float WorldToScreenX(float worldX) => worldX - ScrollX;

    public float WorldToScreenY(float worldY) => worldY - ScrollY;

    /// <summary>Converts a world position to a screen position.</summary>
    public Point WorldToScreen(int worldX, int worldY)
        => new(worldX - ScrollX, worldY - ScrollY);

    /// <summary>Converts a screen position (eg. the mouse) to a world position.</summary>
    public Point ScreenToWorld(int screenX, int screenY)
    {
        if (_zoom == 1f)
            return new Point(screenX + ScrollX, screenY + ScrollY);

        return new Point(
            VisibleX + (int)Math.Floor(screenX * (double)VisibleWidth / ViewWidth),
            VisibleY + (int)Math.Floor(screenY * (double)VisibleHeight / ViewHeight));
    }

    /// <summary>
    /// True when a world rectangle is at least partly on screen, so objects wholly off-screen can be skipped when drawing.
    /// </summary>
    public bool IsVisible(Rectangle worldRect, int margin = 0)
    {
        int left = VisibleX - margin;
        int top = VisibleY - margin;
        return worldRect.Right > left && worldRect.Left < left + VisibleWidth + 2 * margin
            && worldRect.Bottom > top && worldRect.Top < top + VisibleHeight + 2 * margin;
    }

    private int ClampScroll(int scroll, int maxScroll)
    {
        if (!HasBounds)
            return scroll;
        return Math.Max(0, Math.Min(scroll, Math.Max(0, maxScroll)));
    }
}

/// <summary>
/// A backdrop that scrolls at a fraction of the camera's speed, which is what makes
/// distant scenery appear to move slowly behind the action.
/// </summary>
public sealed class ParallaxLayer
{
    public SpriteBase Sprite { get; private set; }

    public int X { get; set; }
    public int Y { get; set; }

    /// <summary>
    /// How much of the camera's horizontal scroll this layer follows, 0 is fixed, 1 moves with the world.
    /// </summary>
    public float FactorX { get; set; } = 0.5f;

    public float FactorY { get; set; } = 1f;

    /// <summary>
    /// Tiles the backdrop horizontally so a single copy covers any width, typical for sky, distant ranges and similar.
    /// </summary>
    public bool RepeatX { get; set; }
    public bool RepeatY { get; set; }

    public bool Visible { get; set; } = true;

    public ParallaxLayer(SpriteBase sprite)
    {
        Sprite = sprite ?? throw new ArgumentNullException(nameof(sprite));
    }

    /// <summary>
    /// Places the backdrop so its bottom edge sits on the given world height.
    /// </summary>
    public void SetBottom(int worldY)
    {
        Y = worldY - Sprite.Height;
    }

    /// <summary>
    /// Draws the backdrop for the current camera view. Call this behind the world,
    /// before drawing the map and the rest of the scene.
    /// </summary>
    public void Draw(int scrollX, int scrollY, int viewWidth, int viewHeight)
    {
        int w = Sprite.Width;
        int h = Sprite.Height;
        if (!Visible || w <= 0 || h <= 0)
            return;

        int baseX = X - (int)(scrollX * FactorX);
        int baseY = Y - (int)(scrollY * FactorY);

        int startX = baseX;
        int startY = baseY;

        if (RepeatX)
        {
            startX = baseX % w;
            if (startX > 0)
                startX -= w;
        }
        if (RepeatY)
        {
            startY = baseY % h;
            if (startY > 0)
                startY -= h;
        }

        int endX = RepeatX ? viewWidth : startX + 1;
        int endY = RepeatY ? viewHeight : startY + 1;

        for (int y = startY; y < endY; y += h)
        {
            for (int x = startX; x < endX; x += w)
            {
                if (x + w <= 0 || x >= viewWidth
                    || y + h <= 0 || y >= viewHeight)
                    continue;

                Sprite.CurrentFrame = 0;
                Sprite.DrawAt(x, y);
            }
        }
    }
}
