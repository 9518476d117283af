using ELVIRO;
using static SDL2.SDL;

namespace LastLaunch;

// The TrueType fonts for the window's text. The size follows the actual window scale, so text on a 4K monitor stays as legible as it is in a small window.
public static class Fonts
{
    private const string GameFont = "font.ttf";

    private static TtfFont? _small;
    private static TtfFont? _medium;
    private static TtfFont? _big;
    private static int _scale = 1;

    public static void Load(IntPtr renderer)
    {
        // Reset alongside the new fonts, so the scale comparison starts again from 1.
        _scale = 1;

        // An environment variable can name a font of its own. A missing path is ignored, and the game's own font is used instead.
        var forced = Environment.GetEnvironmentVariable("LASTLAUNCH_FONT");
        var useForced = !string.IsNullOrWhiteSpace(forced) && File.Exists(forced);

        // A font you can actually read. Bundling one means every install has it, but whichever of the candidates exists on the machine works too.
        var bundled = useForced ? null : GameAssets.ReadBytes(GameFont);
        // A usable override wins; otherwise the bundled bytes are used, and the system candidates
        // only without them. Path stays null whenever bundled bytes are used.
        var path = useForced ? forced : bundled != null ? null : FontFinder.Find("consola.ttf", "arial.ttf",
                   "DejaVuSansMono.ttf", "DejaVuSans.ttf");
        if (path == null && bundled == null)
        {
            Console.WriteLine("No TrueType font found. Add Assets/font.ttf to the project or set LASTLAUNCH_FONT. Text will not be drawn.");
            return;
        }

        var shown = path ?? "Assets/font.ttf";
        try
        {
            // Three sizes, drawn at the window's real resolution.
            _small = Open(renderer, path, bundled, 9);
            _medium = Open(renderer, path, bundled, 14);
            _big = Open(renderer, path, bundled, 28);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Could not load font {shown}: {ex.Message}. Text will not be drawn.");
            // Closes whichever sizes did open and nulls them all. Afterwards every draw does
            // nothing and every measure returns its fallback.
            Dispose();
        }
    }

    // Bundled bytes are used when there are any, otherwise the font file on disk.
    private static TtfFont Open(IntPtr renderer, string? path, byte[]? data, int size) =>
        data != null ? new TtfFont(renderer, data, size) : new TtfFont(renderer, path, size);

    public static void Small(string text, int x, int y, SDL_Color color, bool centered = false) =>
        Draw(_small, text, x, y, color, centered, 1);

    public static void Medium(string text, int x, int y, SDL_Color color, bool centered = false) =>
        Draw(_medium, text, x, y, color, centered, 1);

    /// <summary>
    /// Big is the only size drawn with thickness 2.
    /// </summary>
    public static void Big(string text, int x, int y, SDL_Color color, bool centered = false) =>
        Draw(_big, text, x, y, color, centered, 2);

    private static void Draw(TtfFont? font, string text, int x, int y, SDL_Color color, bool centered, int thickness)
    {
        MatchWindowScale();
        font?.DrawTextShadowed(text, x, y, color, centered, thickness);
    }

    // Re-rasterise once if the window's output scale has changed. Only ever changes between frames where there's a real change, not every frame of a steady session.
    private static void MatchWindowScale()
    {
        var scale = TtfFont.OutputScale(LastLaunchGame.SdlRenderer);
        if (scale == _scale) return;
        _scale = scale;
        // Sizes that failed or were never loaded are null here and skipped.
        foreach (var font in new[] { _small, _medium, _big })
        {
            if (font != null) font.RenderScale = scale;
        }
    }

    public static int SmallWidth(string text)
    {
        MatchWindowScale();
        // With no font, text measures as 0 wide.
        return _small?.GetTextSize(text).width ?? 0;
    }

    public static int SmallHeight
    {
        // 9 matches the small size, so layout still gets a line height without a font.
        get { MatchWindowScale(); return _small?.FontHeight ?? 9; }
    }

    // Text drawn flat, without the shadow the other sizes get.
    public static void SmallFlat(string text, int x, int y, SDL_Color color, bool centered = false)
    {
        MatchWindowScale();
        _small?.DrawText(text, x, y, color, centered);
    }

    public static void Dispose()
    {
        _small?.Dispose();
        _medium?.Dispose();
        _big?.Dispose();
        _big = null;
        _medium = null;
        _small = null;
    }
}
