/*
 * Owns the program's single SDL window and renderer, reached through the lazily created Instance.
 * Initialize sets up SDL, the window and the renderer through InitializeDisplay; the settings
 * overload also fixes a logical playfield size, chooses scaling and can retry with a software
 * renderer when the accelerated one fails. The drawing methods all use the stored renderer handle
 * and set their colour through PrepareDrawColor, so Initialize has to succeed before they are
 * called. BeginFrame reapplies the playfield clip each frame, and Shutdown destroys the renderer
 * before its window and then quits SDL.
 */
using SDL2;

namespace ELVIRO;
public class Renderer : Interfaces.IRenderer
{
    /// <summary>
    /// Created on first access to Instance; the private constructor leaves every handle zero until
    /// an Initialize overload runs.
    /// </summary>
    private static Renderer _renderer;
    private int _displayWidth;
    private int _displayHeight;
    private IntPtr _hWindow;

    /// <summary>
    /// The SDL window handle.
    /// </summary>
    public IntPtr SDLWindow => _hWindow;
    private IntPtr _hRenderer;
    /// <summary>
    /// Playfield rectangle in logical coordinates, filled in only by the settings overload of
    /// Initialize and applied by BeginFrame.
    /// </summary>
    private SDL.SDL_Rect _clip;
    private bool _clipToPlayfield;
    private bool _fullscreen;
    public int DisplayWidth => _displayWidth;
    public int DisplayHeight => _displayHeight;
    /// <summary>
    /// Gets the SDL renderer handle, the native resource used by the engine's SDL renderer.
    /// </summary>
    public IntPtr SDLRenderer => _hRenderer;

    /// <summary>
    /// Width of the playfield, which stays fixed whatever size the window is.
    /// </summary>
    public int LogicalWidth => _displayWidth;

    /// <summary>Height of the playfield, which stays fixed whatever size the window is.</summary>
    public int LogicalHeight => _displayHeight;

    public bool IsFullscreen => _fullscreen;

    public static Renderer Instance
    {
        get
        {
            if (_renderer == null)
                _renderer = new Renderer();
            return _renderer;
        }
    }

    private Renderer() { }

    /// <summary>
    /// Treats the window size as the drawing size. This overload and the next never set a logical
    /// size, and InitializeDisplay turns clipping off, so BeginFrame does nothing after them.
    /// </summary>
    public void Initialize(string title, int displayWidth, int displayHeight,
            SDL.SDL_WindowFlags SDLWindowFlags = 0, SDL.SDL_RendererFlags renderFlags = SDL.SDL_RendererFlags.SDL_RENDERER_ACCELERATED | SDL.SDL_RendererFlags.SDL_RENDERER_PRESENTVSYNC)
    {
        _displayWidth = displayWidth;
        _displayHeight = displayHeight;
        InitializeDisplay(title, displayWidth, displayHeight, SDLWindowFlags, renderFlags);
    }
    public void Initialize(int displayWidth, int displayHeight,
            SDL.SDL_WindowFlags SDLWindowFlags = 0, SDL.SDL_RendererFlags renderFlags = SDL.SDL_RendererFlags.SDL_RENDERER_ACCELERATED | SDL.SDL_RendererFlags.SDL_RENDERER_PRESENTVSYNC)
    {
        _displayWidth = displayWidth;
        _displayHeight = displayHeight;
        InitializeDisplay(string.Empty, displayWidth, displayHeight, SDLWindowFlags, renderFlags);
    }

    public void Initialize(string title, RendererSettings settings)
    {
        if (settings == null)
            throw new ArgumentNullException(nameof(settings));
        if (settings.LogicalWidth <= 0 || settings.LogicalHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(settings), "The playfield size must be greater than 0.");
        if (settings.WindowWidth < 0 || settings.WindowHeight < 0)
            throw new ArgumentOutOfRangeException(nameof(settings), "The window size cannot be negative.");

        // A window size of 0 falls back to the playfield size, so 0 by 0 opens a window at 1:1.
        int windowWidth = settings.WindowWidth > 0 ? settings.WindowWidth : settings.LogicalWidth;
        int windowHeight = settings.WindowHeight > 0 ? settings.WindowHeight : settings.LogicalHeight;
        int position = settings.Centered ? SDL.SDL_WINDOWPOS_CENTERED : SDL.SDL_WINDOWPOS_UNDEFINED;

        // Passes the enum's integer value as the hint text. It is set before the renderer exists
        // so that textures created afterwards use this filtering.
        SDL.SDL_SetHint("SDL_RENDER_SCALE_QUALITY", ((int)settings.ScaleQuality).ToString());

        _displayWidth = settings.LogicalWidth;
        _displayHeight = settings.LogicalHeight;

        var fallbackFlags = SDL.SDL_RendererFlags.SDL_RENDERER_SOFTWARE;
        var acceleratedFlags = SDL.SDL_RendererFlags.SDL_RENDERER_ACCELERATED
            | (settings.Vsync ? SDL.SDL_RendererFlags.SDL_RENDERER_PRESENTVSYNC : 0);

        if (settings.ForceSoftware)
        {
            InitializeDisplay(title, windowWidth, windowHeight, settings.WindowFlags, fallbackFlags, position);
        }
        else
        {
            // Only DisplayNotInitializedException triggers the retry, and only when
            // SoftwareFallback is on; otherwise the exception reaches the caller.
            try
            {
                InitializeDisplay(title, windowWidth, windowHeight, settings.WindowFlags, acceleratedFlags, position);
            }
            catch (DisplayNotInitializedException ex) when (settings.SoftwareFallback)
            {
                Console.WriteLine("Accelerated renderer failed ("
                                  + ex.Message + "). Using the software renderer.");
                // Runs InitializeDisplay again from the start, including SDL_Init, with the same
                // window settings and software flags.
                InitializeDisplay(title, windowWidth, windowHeight, settings.WindowFlags, fallbackFlags, position);
            }
        }

        // Once the logical size is set, all drawing coordinates are playfield pixels and SDL
        // scales them to whatever size the window has.
        SDL.SDL_RenderSetLogicalSize(_hRenderer, _displayWidth, _displayHeight);
        SDL.SDL_RenderSetIntegerScale(_hRenderer,
            settings.IntegerScale ? SDL.SDL_bool.SDL_TRUE : SDL.SDL_bool.SDL_FALSE);

        _clip = new SDL.SDL_Rect { x = 0, y = 0, w = _displayWidth, h = _displayHeight };
        _clipToPlayfield = settings.ClipToPlayfield;
        _fullscreen = false;

        // Comes last because SetFullscreen returns early when no window exists yet.
        if (settings.Fullscreen)
            SetFullscreen(true);
    }

    /// <summary>
    /// Called at the start of every frame. Confines drawing to the playfield when clipping is enabled.</summary>
    public void BeginFrame()
    {
        // Reapplied every frame rather than once, so the playfield clip is back in force at the
        // start of each frame.
        if (_clipToPlayfield && _hRenderer != IntPtr.Zero)
            SDL.SDL_RenderSetClipRect(_hRenderer, ref _clip);
    }

    /// <summary>
    /// Switches desktop fullscreen. Drawing is unaffected because the logical
    /// size stays fixed.
    /// </summary>
    public void SetFullscreen(bool fullscreen)
    {
        if (_hWindow == IntPtr.Zero)
            return;

        uint flags = fullscreen
            ? (uint)SDL.SDL_WindowFlags.SDL_WINDOW_FULLSCREEN_DESKTOP
            : 0u;

        // _fullscreen changes only when SDL reports success, so IsFullscreen and ToggleFullscreen
        // follow the real window state.
        if (SDL.SDL_SetWindowFullscreen(_hWindow, flags) == 0)
            _fullscreen = fullscreen;
        else
            Console.WriteLine("Could not change fullscreen mode: " + SDL.SDL_GetError());
    }

    public void ToggleFullscreen() => SetFullscreen(!_fullscreen);

    public void GetWindowSize(out int width, out int height)
    {
        // Reports 0 by 0 before Initialize or after Shutdown. The result is in window pixels, not
        // playfield pixels.
        width = height = 0;
        if (_hWindow != IntPtr.Zero)
            SDL.SDL_GetWindowSize(_hWindow, out width, out height);
    }

    public void FillRect(int x, int y, int width, int height, SDL.SDL_Color color)
    {
        PrepareDrawColor(color);
        SDL.SDL_Rect rect = new SDL.SDL_Rect { x = x, y = y, w = width, h = height };
        SDL.SDL_RenderFillRect(_hRenderer, ref rect);
    }

    public void DrawRect(int x, int y, int width, int height, SDL.SDL_Color color)
    {
        PrepareDrawColor(color);
        SDL.SDL_Rect rect = new SDL.SDL_Rect { x = x, y = y, w = width, h = height };
        SDL.SDL_RenderDrawRect(_hRenderer, ref rect);
    }

    public void DrawLine(int x1, int y1, int x2, int y2, SDL.SDL_Color color)
    {
        PrepareDrawColor(color);
        SDL.SDL_RenderDrawLine(_hRenderer, x1, y1, x2, y2);
    }

    /// <summary>
    /// Fills a horizontal band drawn as a trapezoid, narrower lines cover the far end.
    /// </summary>
    public void FillTrapezoid(float nearLeft, float nearRight, float nearY,
                              float farLeft, float farRight, float farY,
                              SDL.SDL_Color color)
    {
        // farY is the top edge and nearY the bottom. A band with no height, or with the edges
        // swapped, draws nothing.
        int top = (int)farY;
        int bottom = (int)nearY;
        if (bottom <= top)
            return;

        PrepareDrawColor(color);

        float span = bottom - top;
        // The loop includes the bottom row, so it fills bottom minus top plus one lines. For
        // example, with far edges 40 to 60 at y 10 and near edges 0 to 100 at y 20, row 15 has t
        // 0.5, so it starts at 20 and is 60 wide.
        for (int y = top; y <= bottom; y++)
        {
            float t = (y - top) / span;
            float left = farLeft + (nearLeft - farLeft) * t;
            int width = (int)(farRight + (nearRight - farRight) * t - left);
            // Rounding down can make crossing edges give zero or negative widths; each row still
            // draws at least one pixel.
            if (width < 1)
                width = 1;

            var rect = new SDL.SDL_Rect { x = (int)left, y = y, w = width, h = 1 };
            SDL.SDL_RenderFillRect(_hRenderer, ref rect);
        }
    }

    private void PrepareDrawColor(SDL.SDL_Color color)
    {
        // Opaque colours switch blending off so the pixels are overwritten exactly, and any alpha
        // below 255 blends with what is already drawn.
        SDL.SDL_SetRenderDrawBlendMode(_hRenderer,
            color.a == 255 ? SDL.SDL_BlendMode.SDL_BLENDMODE_NONE : SDL.SDL_BlendMode.SDL_BLENDMODE_BLEND);
        SDL.SDL_SetRenderDrawColor(_hRenderer, color.r, color.g, color.b, color.a);
    }

    public void ClearScreen(byte r, byte g, byte b, byte a)
    {
        // Sets the colour directly, bypassing PrepareDrawColor, so the blend mode left by the last
        // draw call stays in place.
        SDL.SDL_SetRenderDrawColor(_hRenderer, r, g, b, a);
        SDL.SDL_RenderClear(_hRenderer);
    }

    public void Shutdown()
    {
        if (_hRenderer != IntPtr.Zero)
        {
            // The renderer belongs to the window, so it is destroyed first. Zeroing each handle
            // makes a second Shutdown skip both destroy calls.
            SDL.SDL_DestroyRenderer(_hRenderer);
            _hRenderer = IntPtr.Zero;
        }
        if (_hWindow != IntPtr.Zero)
        {
            SDL.SDL_DestroyWindow(_hWindow);
            _hWindow = IntPtr.Zero;
        }

        _clipToPlayfield = false;
        _fullscreen = false;
        SDL.SDL_Quit();
    }

    private void InitializeDisplay(string title, int windowWidth, int windowHeight,
                                       SDL.SDL_WindowFlags SDLWindowFlags,
                                       SDL.SDL_RendererFlags renderFlags = SDL.SDL_RendererFlags.SDL_RENDERER_ACCELERATED | SDL.SDL_RendererFlags.SDL_RENDERER_PRESENTVSYNC,
                                       int windowPosition = SDL.SDL_WINDOWPOS_UNDEFINED)
    {
        // Reset first so that a failed start leaves clipping and fullscreen off.
        _clipToPlayfield = false;
        _fullscreen = false;
        // Starts audio and game controllers together with video, so creating the renderer also
        // brings up those subsystems.
        if (SDL.SDL_Init(SDL.SDL_INIT_VIDEO | SDL.SDL_INIT_AUDIO | SDL.SDL_INIT_GAMECONTROLLER) < 0)
        {
            throw new DisplayNotInitializedException("SDL initialization failed: " + SDL.SDL_GetError());
        }

        _hWindow = SDL.SDL_CreateWindow(
            title,
            windowPosition, windowPosition,
            windowWidth, windowHeight,
            SDLWindowFlags
        );

        if (_hWindow == IntPtr.Zero)
        {
            throw new DisplayNotInitializedException("Window creation failed: " + SDL.SDL_GetError());
        }

        _hRenderer = SDL.SDL_CreateRenderer(
            _hWindow,
            -1,
            renderFlags);

        if (_hRenderer == IntPtr.Zero)
        {
            // When the renderer fails, the window is destroyed as well, so no window is left
            // without a renderer. SDL itself stays initialised for a retry.
            SDL.SDL_DestroyWindow(_hWindow);
            _hWindow = IntPtr.Zero;
            throw new DisplayNotInitializedException("Renderer creation failed: " + SDL.SDL_GetError());
        }

        // Shows an opaque black frame at once, so the new window does not show leftover contents
        // before the first real frame.
        ClearScreen(0, 0, 0, 255);
        SDL.SDL_RenderPresent(_hRenderer);
    }

    /// <summary>
    /// Loads an image and sets it as the taskbar, window title bar,
    /// launcher and system window icon.
    /// <see cref="ResourceInfo"/>
    /// </summary>
    /// <param name="imagePath">The resource holding the image.</param>
    public void SetWindowIcon(ResourceInfo imagePath)
    {
        // The surface exists only inside the using block and is disposed as soon as the icon has
        // been set.
        using (var surface = new SdlImageLoader(SDLRenderer).LoadSurfaceFromImage(imagePath, SDLRenderer))
        {
            SDL.SDL_SetWindowIcon(_hWindow, surface.Handle);
        }
    }
}
