namespace LastLaunch;

using System.Drawing;
using SDL2;

/// <summary>
/// A save point each character checks in at. One lamp per character shows who has been
/// there, and the book on top shows whether it has been saved.
/// </summary>
public sealed class SavePoint : IWorldDrawable
{
    private static readonly SDL.SDL_Color Outline = Palette.Ink;
    private static readonly SDL.SDL_Color Steel = ELVIRO.SDLColors.FromRgb(112, 118, 134);
    private static readonly SDL.SDL_Color SteelDark = ELVIRO.SDLColors.FromRgb(62, 66, 78);
    private static readonly SDL.SDL_Color LampOff = ELVIRO.SDLColors.FromRgb(40, 44, 56);
    private static readonly SDL.SDL_Color Saved = ELVIRO.SDLColors.FromRgb(96, 230, 120);

    private int _glow;

    public SavePoint(Point feet, string id)
    {
        Feet = feet;
        Id = id;
    }

    public Point Feet { get; }

    public string Id { get; }

    /// <summary>The band around the pedestal where touching it counts.</summary>
    public Rectangle Area => new Rectangle(Feet.X - 6, Feet.Y - 24, 12, 24);

    public bool WrenTouched { get; set; }

    public bool HollisTouched { get; set; }

    public bool HasSaved { get; set; }

    public void Flash()
    {
        // Restarts the fade. This 45 must match the 45 in Draw's radius formula.
        _glow = 45;
    }

    public void Update()
    {
        // Counts down one step per Update and stops at zero, so the ring shows for 45 updates
        // after each Flash.
        if (_glow > 0)
        {
            _glow--;
        }
    }

    public void Draw(int scrollX, int scrollY, int tick)
    {
        var x = Feet.X - scrollX;
        var y = Feet.Y - scrollY;

        // pedestal
        Palette.Fill(x - 5, y - 3, 10, 3, Outline);
        Palette.Fill(x - 4, y - 2, 8, 1, Steel);
        Palette.Fill(x - 2, y - 12, 4, 10, Outline);
        Palette.Fill(x - 1, y - 11, 2, 9, SteelDark);

        // the lectern
        var lectern = y - 20;
        Palette.Fill(x - 6, lectern, 12, 9, Outline);
        Palette.Fill(x - 5, lectern + 1, 10, 7, Steel);
        // one lamp per character: unit colour until they've been, off before that
        Palette.Fill(x - 4, lectern + 3, 3, 3, WrenTouched ? Palette.Wren : LampOff);
        Palette.Fill(x + 1, lectern + 3, 3, 3, HollisTouched ? Palette.Hollis : LampOff);

        // the book on top: unsaved flickers amber to call it, saved stays green
        var ready = !HasSaved && (WrenTouched || HollisTouched) && (tick / 20) % 2 == 0;
        var page = HasSaved ? Saved : ready ? Palette.Amber : LampOff;
        Palette.Fill(x - 2, lectern - 3, 4, 3, Outline);
        Palette.Fill(x - 1, lectern - 2, 2, 2, page);

        if (_glow > 0)
        {
            // The ring grows as the glow fades: 6 pixels at 45, and (45 - 1) / 3 + 6 = 20 on the
            // last frame.
            var radius = 6 + (45 - _glow) / 3;
            // Alpha tracks the remaining glow: 45 gives 180 and 1 gives 4, so it fits in a byte as
            // long as _glow stays at or below 63.
            var a = (byte)(_glow * 4);
            Palette.OutlineTranslucent(x - radius, lectern + 4 - radius, radius * 2, radius * 2,
                ELVIRO.SDLColors.FromRgb(Saved.r, Saved.g, Saved.b, a));
        }
    }

    public bool DrawsOn(DrawLayer layer) => layer == DrawLayer.WallFixtures;

    /// <summary>
    /// The layer is ignored here because DrawsOn reports only WallFixtures.
    /// </summary>
    public void Draw(DrawLayer layer, in DrawContext view) => Draw(view.ScrollX, view.ScrollY, view.Tick);
}
