using SDL2;

namespace ELVIRO;

/// <summary>
/// Window, playfield and scaling options used when initialising the renderer. The playfield is fixed; the window may be any size which scaling fits the playfield into.
/// </summary>
public sealed class RendererSettings
{
    /// <summary>
    /// Playfield width in pixels.
    /// </summary>
    public int LogicalWidth { get; set; } = 800;

    /// <summary>
    /// Playfield height in pixels.
    /// </summary>
    public int LogicalHeight { get; set; } = 600;

    /// <summary>
    /// Window width in pixels. 0 uses the playfield width.
    /// </summary>
    public int WindowWidth { get; set; } = 0;

    /// <summary>
    /// Window height in pixels. 0 uses the playfield height.
    /// </summary>
    public int WindowHeight { get; set; } = 0;

    /// <summary>
    /// Window flags passed to SDL when the window is created.
    /// </summary>
    public SDL.SDL_WindowFlags WindowFlags { get; set; } = SDL.SDL_WindowFlags.SDL_WINDOW_RESIZABLE;

    /// <summary>
    /// Centres the window on the screen when creating it.
    /// </summary>
    public bool Centered { get; set; } = true;

    /// <summary>
    /// Starts in fullscreen.
    /// </summary>
    public bool Fullscreen { get; set; } = false;

    /// <summary>
    /// Synchronises video updates with the display of the operating system. This usually avoids partial screen updates and screen flickering which gives a smoother output.
    /// </summary>
    public bool Vsync { get; set; } = true;

    /// <summary>
    /// Skips the accelerated renderer. Useful for testing the fallback path.
    /// </summary>
    public bool ForceSoftware { get; set; } = false;

    /// <summary>
    /// Uses only whole multiples of the logical size, falling back to scaling
    /// when the window is smaller. Keeps pixel art crisp.
    /// </summary>
    public bool IntegerScale { get; set; } = false;

    /// <summary>
    /// Falls back to the software renderer if the accelerated one cannot be
    /// created.
    /// </summary>
    public bool SoftwareFallback { get; set; } = true;

    /// <summary>
    /// Texture scaling quality: Nearest keeps pixels sharp, Linear smooths them.
    /// </summary>
    public ScaleQuality ScaleQuality { get; set; } = ScaleQuality.Linear;

    /// <summary>
    /// Restricts drawing to the playfield so content scrolling or sliding off the logical size is clipped rather than drawn across the whole window. On by default, switch off only for outside-the-playfield drawing that is deliberate.
    /// </summary>
    public bool ClipToPlayfield { get; set; } = true;
}
