using System;
using System.Collections.Generic;
using System.Drawing;
using ELVIRO;
using SDL2;

namespace LastLaunch;

/// <summary>
/// A door blocking a gap in the wall. While it is shut the gap is solid, so nothing
/// gets through. Push a panel once to open it or close it; a locked door first has
/// to take its <see cref="Key"/>.
/// </summary>
public sealed class Door : IWorldDrawable
{
    public const int MaxTiles = 8;

    const float Speed = 0.8f;

    // A keypad is 6x9.
    const int PanelW = 6, PanelH = 9;

    static readonly SDL.SDL_Color Outline = Palette.Ink;
    static readonly SDL.SDL_Color Steel = SDLColors.FromRgb(112, 118, 134);
    static readonly SDL.SDL_Color SteelLight = SDLColors.FromRgb(160, 168, 184);
    static readonly SDL.SDL_Color PanelBody = SDLColors.FromRgb(58, 62, 76);
    static readonly SDL.SDL_Color Blue = SDLColors.FromRgb(96, 196, 240);

    static DoorArt? _art;

    readonly int[,] _cells;
    readonly int _solidTile, _column, _topRow, _rows, _tileHeight;
    float _open;   // when 0 it is shut, when the doorway is full it is gone
    int _target;   // 1 is opening, 0 is closing
    readonly List<Rectangle> _panels = new();
    int _solidRows = -1; // so the tiles are only rewritten when a tile's worth opens
    readonly KeyLock _lock = new();

    public static readonly bool KeyPassUsedUp = false;

    public Door(int[,] cells, int solidTile, int column, int topRow, int rows, int tileWidth, int tileHeight, bool locked)
    {
        _cells = cells;
        _solidTile = solidTile;
        _column = column;
        _topRow = topRow;
        _rows = rows;
        _tileHeight = tileHeight;
        if (locked) _lock.Lock(null);
        // One tile wide and rows tiles tall, in pixels.
        Doorway = new Rectangle(column * tileWidth, topRow * tileHeight, tileWidth, rows * tileHeight);
        // With _solidRows still -1, this first call always writes the cells.
        SetSolidRows(rows);
    }

    public Rectangle Doorway { get; }

    public bool Locked => _lock.Locked;

    public string Key
    {
        get => _lock.Key;
        set
        {
            // A blank or whitespace key is ignored and leaves the lock as it was.
            if (!string.IsNullOrWhiteSpace(value)) _lock.Lock(value);
        }
    }

    public string? Id { get; set; }

    /// <summary>Brings back the state a save left it in.</summary>
    public void Restore(bool unlocked, bool open)
    {
        if (unlocked) _lock.Unlock();
        _target = open ? 1 : 0;
        // Jumps straight to fully open or shut, with no sound and no movement, and sets the tiles
        // at once.
        _open = open ? Doorway.Height : 0;
        SetSolidRows(open ? 0 : _rows);
    }

    public string? Name { get; set; }
    public bool IsOpen => _open >= Doorway.Height;
    public bool IsClosed => _open <= 0;
    public bool Opening => _target == 1;

    /// <summary>Moving, or not fully one way or the other.</summary>
    public bool Moving => _target == 1 ? !IsOpen : !IsClosed;

    public PointF Center => new(
        Doorway.X + Doorway.Width / 2f,
        Doorway.Y + Doorway.Height / 2f);

    Rectangle Visible => new(Doorway.X, Doorway.Y,
        Doorway.Width, Doorway.Height - (int)Math.Round(_open));

    /// <summary>A keypad by the door. Its x is the middle of it and its feet stand on the floor.</summary>
    public void AddPanel(Point feet) =>
        _panels.Add(new Rectangle(feet.X - PanelW / 2, feet.Y - PanelH - 6, PanelW, PanelH));
    public IReadOnlyList<Rectangle> Panels => _panels;
    public bool HasPanels => _panels.Count > 0;

    /// <summary>True when a body is near enough to one to push it.</summary>
    public bool AtPanel(Rectangle who)
    {
        foreach (var panel in _panels)
        {
            var probe = panel;
            // A 6x9 keypad reaches out to 26x25.
            probe.Inflate(10, 8);
            if (probe.IntersectsWith(who)) return true;
        }
        return false;
    }

    /// <summary>Pushes a panel once: a locked door tries to take its key, an unlocked one turns round.</summary>
    public DoorPress Press(Rectangle who, bool keyPass)
    {
        if (!AtPanel(who)) return DoorPress.NotHere;
        if (Locked)
        {
            if (!_lock.TryUnlock(keyPass))
            {
                Sfx.PlayAt("doordenied", Center);
                return DoorPress.Locked;
            }
            // Unlocking always starts it opening rather than toggling.
            _target = 1;
            Sfx.PlayAt("doorunlock", Center);
            Sfx.PlayAt("door", Center);
            return DoorPress.Unlocked;
        }
        // Reverses the target, so a press while it moves turns it round.
        _target = 1 - _target;
        Sfx.PlayAt("door", Center);
        return DoorPress.Moved;
    }

    /// <summary>
    /// Moves the door. <paramref name="bodies"/> is what it passes over on the way
    /// down: a door that finds one where it means to close swings back up and waits.
    /// </summary>
    public void Update(IEnumerable<Rectangle> bodies)
    {
        _lock.Update();

        // Opening never checks for bodies; only closing does.
        if (_target == 1) _open = Math.Min(Doorway.Height, _open + Speed);
        else if (_open > 0)
        {
            float next = Math.Max(0, _open - Speed);
            // The leaf is tested as it would be after this step, so it never comes down onto a
            // body.
            var showing = new Rectangle(Doorway.X, Doorway.Y,
                Doorway.Width, Doorway.Height - (int)Math.Round(next));
            foreach (var body in bodies)
                if (body.IntersectsWith(showing))
                {
                    // It heads back up and stays open until the panel is pressed again.
                    _target = 1;
                    Sfx.PlayAt("door", Center);
                    return;
                }
            _open = next;
        }

        int shown = Doorway.Height - (int)Math.Round(_open);
        // Partly shown tiles count as solid: with 8-pixel tiles, 20 pixels showing makes 3 rows.
        SetSolidRows((shown + _tileHeight - 1) / _tileHeight);
    }

    /// <summary>Makes the top rows of the gap solid and clears the rest.</summary>
    void SetSolidRows(int rows)
    {
        rows = Math.Clamp(rows, 0, _rows);
        // Unchanged rows skip the rewrite, so the cells are only touched when a tile's worth has
        // moved.
        if (rows == _solidRows) return;
        for (int i = 0; i < _rows; i++)
            _cells[_topRow + i, _column] = i < rows ? _solidTile : -1;
        _solidRows = rows;
    }

    /// <summary>The leaf that is still showing, from the top of the gap down.</summary>
    public void Draw(int scrollX, int scrollY, int tick)
    {
        // Loaded on first draw and shared by every door; a missing file is not looked for again.
        _art ??= new DoorArt();

        var visible = Visible;
        int x = visible.X - scrollX;
        int top = visible.Y - scrollY;
        int bottom = visible.Bottom - scrollY;
        // Fully open leaves nothing to draw.
        if (bottom <= top) return;
        if (_art.Complete)
        {
            // The artwork carries its own outline and lamps, so it is drawn as-is.
            _art.Door(Locked, x + Doorway.Width / 2, top, bottom);
            return;
        }
        Palette.Fill(x, top, Doorway.Width, bottom - top, Outline);
        Palette.Fill(x + 1, top, Doorway.Width - 2, bottom - top - 1, Steel);

        // Ribs down the leaf, and a lamp band at its foot.
        for (int y = bottom - 4; y > top; y -= 4)
            Palette.Fill(x + 1, y, Doorway.Width - 2, 1, SteelLight);
        // The band is at most 3 pixels and shrinks as the leaf shows less, never reaching above
        // the top.
        Palette.Fill(x + 1, Math.Max(top, bottom - 4), Doorway.Width - 2,
            Math.Min(3, bottom - top - 1), Locked ? Palette.Red : Palette.Amber);
    }

    /// <summary>
    /// The keypads on the wall beside the door, drawn on the trim layer so the
    /// characters walk over the wall and not over the keypad.
    /// </summary>
    public void DrawPanels(int scrollX, int scrollY, int tick)
    {
        _art ??= new DoorArt();
        int refused = _lock.Refused;
        // A refusal alternates frames 2 and 3 every 6 ticks; otherwise locked is 2, moving 3, open
        // 1, shut 0. The same numbers index the fallback colours.
        int frame = refused > 0 ? refused / 6 % 2 == 0 ? 2 : 3
            : Locked ? 2 : Moving ? 3 : IsOpen ? 1 : 0;
        // An unlocked door on the move flashes frame 0 every other 8 ticks.
        bool flashing = Moving && !Locked && refused == 0 && tick / 8 % 2 == 1;
        var colours = new[] { Palette.ChargeGood, Blue, Palette.Red, Palette.Amber };
        foreach (var panel in _panels)
        {
            if (_art.Complete)
            {
                // The art is one pixel bigger on each side than the keypad's box.
                _art.Panel(flashing ? 0 : frame, panel.X - 1 - scrollX, panel.Y - 1 - scrollY);
            }
            else
            {
                int px = panel.X - scrollX, py = panel.Y - scrollY;
                Palette.Plate(px, py, PanelW, PanelH, PanelBody);
                Palette.Fill(px + 1, py + 1, PanelW - 2, 3, colours[flashing ? 0 : frame]);
                Palette.Fill(px + 1, py + 5, PanelW - 2, 1, SteelLight);
            }
            // The lock's light, drawn over either kind of panel.
            _lock.DrawLight(panel, scrollX, scrollY, false);
        }
    }

    public bool DrawsOn(DrawLayer layer) => layer == DrawLayer.WallFixtures || layer == DrawLayer.Machinery;

    public void Draw(DrawLayer layer, in DrawContext view)
    {
        if (layer == DrawLayer.WallFixtures) DrawPanels(view.ScrollX, view.ScrollY, view.Tick);
        else Draw(view.ScrollX, view.ScrollY, view.Tick);
    }
}

/// <summary>
/// Textures for a door, made by tools/draw_door.py: the leaf, the locked leaf, and a
/// strip of four keypad frames.
/// </summary>
internal sealed class DoorArt
{
    readonly (IntPtr Texture, Size Size) _door;
    readonly (IntPtr Texture, Size Size) _locked;
    readonly (IntPtr Texture, Size Size) _panel;

    public DoorArt()
    {
        _door = Load("sprites/door.png");
        _locked = Load("sprites/door_locked.png");
        _panel = Load("sprites/door_panel.png");
    }

    /// <summary>A door with no texture is a plain shape; a door must be all or nothing.</summary>
    public bool Complete => _door.Texture != IntPtr.Zero && _locked.Texture != IntPtr.Zero && _panel.Texture != IntPtr.Zero;

    static (IntPtr Texture, Size Size) Load(string file)
    {
        if (!GameAssets.Exists(file))
        {
            Console.WriteLine($"Door image {file} is not embedded (see tools/draw_door.py); doors are drawn as plain shapes.");
            return (IntPtr.Zero, Size.Empty);
        }
        return new SdlImageLoader(LastLaunchGame.SdlRenderer)
            .LoadImage(GameAssets.Resource(file));
    }

    /// <summary>
    /// The leaf image stacked up from the bottom of the gap, cut off at its top.
    /// </summary>
    public void Door(bool locked, int centerX, int top, int bottom)
    {
        var (texture, size) = locked ? _locked : _door;
        int w = size.Width, h = size.Height, x = centerX - w / 2;
        // Stacked from the bottom up, with the top copy cut: h 16, bottom 100 and top 90 give cut
        // 6, so rows 6 to 15 of the image are drawn at y 90.
        for (int y = bottom; y > top; y -= h)
        {
            // Only the part below the top is drawn.
            int copyTop = y - h;
            int cut = Math.Max(0, top - copyTop);
            Blit(texture, 0, cut, w, h - cut, x, copyTop + cut);
        }
    }

    public void Panel(int frame, int x, int y)
    {
        // Four frames of equal width side by side; frame runs 0 to 3.
        int fw = _panel.Size.Width / 4;
        Blit(_panel.Texture, frame * fw, 0, fw, _panel.Size.Height,
            x, y);
    }

    static void Blit(IntPtr texture, int sx, int sy, int w, int h, int x, int y)
    {
        if (w <= 0 || h <= 0) return; // fully open, nothing of it left in the gap
        var source = new SDL.SDL_Rect { x = sx, y = sy, w = w, h = h };
        var dest = new SDL.SDL_Rect { x = x, y = y, w = w, h = h };
        SDL.SDL_RenderCopy(LastLaunchGame.SdlRenderer, texture, ref source, ref dest);
    }
}
