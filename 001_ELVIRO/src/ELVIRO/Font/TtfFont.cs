 using System;
 using System.Runtime.InteropServices;
 using System.Collections.Generic;
 using System.Linq;
 using SDL2;

 namespace ELVIRO;

/// <summary>
/// A TrueType (*.ttf) font file, drawn as text through <c>SDL_ttf</c>.<br />
/// Rendered text is kept in a cache, so drawing the same string every frame doesn't render it every frame.
/// </summary>
public class TtfFont : IDisposable
{
    /// <summary>
    /// Fonts open right now across all instances; SDL_ttf is quit only when this drops to zero.
    /// </summary>
    private static int instanceCount;
    // Set while SDL_ttf runs because this class started it; only then does the last font quit it.
    private static bool startedTtf;
    // A font left to the finalizer is closed on its thread: the count and SDL_ttf's start and quit go one at a time.
    private static readonly object ttfLock = new object();

    private IntPtr _font;
    /// <summary>
    /// Unmanaged copy of the font bytes for the byte[] constructor. SDL reads the font from it for
    /// as long as the font is open, so it is freed only after the font is closed.
    /// </summary>
    private IntPtr _fontMemory;
    private readonly IntPtr _renderer;
    private bool _disposed;
    /// <summary>
    /// True once this instance has been added to instanceCount, so Dispose subtracts it exactly
    /// once.
    /// </summary>
    private bool _counted;

    /// <summary>Re-opens the font at <c>PointSize * RenderScale</c> points. Used when the render scale changes.</summary>
    private Func<int, IntPtr> _openAtSize;
    private int _pointSize;
    private TextQuality _quality = TextQuality.Blended;
    // How many output pixels each pixel the font draws at is scaled to. 1 keeps the old behavior;
    // see RenderScale for why a game asks for more on a hiDPI display.
    private int _renderScale = 1;
    /// <summary>
    /// Grows by one on every cache hit or insert; the entry with the smallest LastUsed is the least
    /// recently drawn.
    /// </summary>
    private long _useCounter;
    private int _maxCachedTexts = 128;
    private readonly Dictionary<string, CachedText> _cache = new Dictionary<string, CachedText>();

    /// <summary>The height of the font's line of text, in logical pixels (i.e. in the same units <see cref="GetTextSize"/> measures in).</summary>
    public int FontHeight
    {
        get
        {
            // The font is rasterized RenderScale times finer, and measured back in the same
            // logical pixels, so this hasn't grown on a hiDPI screen.
            // The height is rounded up: a line is never reported shorter than it appears.
            return (SDL_ttf.TTF_FontHeight(_font) + _renderScale - 1) / _renderScale;
        }
    }

    /// <summary>
    /// How many output pixels each pixel the font draws at is scaled to, 1..<i>n</i>. A <c>*.ttf</c>
    /// is rasterized by SDL at this many times its point size, so at 2 it comes out twice as fine;
    /// the size it appears at is unchanged — everything a program draws, and everything
    /// this class measures, keeps being in logical pixels, so a game's code doesn't change to be sharper on a hiDPI screen.
    /// <para>
    /// The font is rasterized again, once, when this changes; the text cached at the old scale is dropped.
    /// </para>
    /// </summary>
    public int RenderScale
    {
        get => _renderScale;
        set
        {
            if (value < 1)
                throw new ArgumentOutOfRangeException(nameof(value), value, "The render scale must be at least 1.");

            if (value == _renderScale || _disposed)
                return;

            // The new font is opened before the old one is closed, so if opening fails, the font
            // and its cache stay as they were at the old scale.
            IntPtr font = _openAtSize(_pointSize * value);

            if (font == IntPtr.Zero)
            {
                Console.WriteLine($"Warning: could not open the font at {_pointSize * value} pt (render scale {value}): {SDL.SDL_GetError()}");

                return;
            }

            // Cached textures were rasterized at the old scale, so their sizes would be divided by
            // the wrong factor.
            ClearCache();

            SDL_ttf.TTF_CloseFont(_font);

            _font = font;

            _renderScale = value;
        }
    }

    /// <summary>
    /// The scale of the output the given renderer is drawing to — the value to give
    /// <see cref="RenderScale"/>, for a font drawn there. On a hiDPI display SDL's renderer output
    /// is the screen's pixels, so this is 2 where the logical size the rest of the program works in
    /// is not.
    /// </summary>
    public static int OutputScale(IntPtr renderer)
    {
        SDL.SDL_RenderGetScale(renderer, out float scaleX, out float scaleY);

        // The smaller axis decides, and anything that rounds below 1 is raised to 1: a scale of
        // 0.4 gives 1.
        int scale = (int)Math.Round(Math.Min(scaleX, scaleY));

        return scale >= 1 ? scale : 1;
    }

    /// <summary>How <see cref="DrawText"/> rasterizes the text — crisp, aliased edges; or smooth, anti-aliased ones (the default).</summary>
    public TextQuality Quality
    {
        get => _quality;
        set
        {
            if (value != _quality)
            {
                _quality = value;

                ClearCache(); // rendered with the old method; start over
            }
        }
    }

    /// <summary>How many rendered strings are kept; the least recently drawn one goes on a miss past the limit.
    ///         The default, 128, is ample for a fixed interface, and too few for text that varies over its lifetime —
    ///         a score is a different string every time it changes, so it's rendered again each time.</summary>
    public int MaxCachedTexts
    {
        get => _maxCachedTexts;
        set
        {
            if (value < 1)
                throw new ArgumentOutOfRangeException(nameof(value), value, "The cache must hold at least one string.");

            _maxCachedTexts = value;

            // Lowering the limit evicts at once, least recently drawn first.
            while (_cache.Count > _maxCachedTexts)
                EvictOldest();
        }
    }

    /// <summary>How many rendered strings are being kept right now.</summary>
    public int CachedTextCount => _cache.Count;

    /// <summary>How many times a string has had to be rendered because it wasn't in the cache — every render after
    ///         the first, of a varying string, is one of these.</summary>
    public long CacheMisses { get; private set; }

    /// <summary>
    /// Loads a font file.
    /// </summary>
    /// <param name="renderer">The SDL <c>renderer</c> the font will be drawn with.</param>
    /// <param name="fontPath">Path to the font file (<c>*.ttf</c>).</param>
    /// <param name="pointSize">The size of text used for drawing this font.</param>
    /// <exception cref="Exception">The file couldn't be loaded, or SDL_ttf couldn't be started.</exception>
    public TtfFont(IntPtr renderer, string fontPath, int pointSize)
    {
        _renderer = renderer;
        _pointSize = pointSize;
        // Kept so RenderScale can reopen the same file at another size.
        _openAtSize = size => SDL_ttf.TTF_OpenFont(fontPath, size);

        Open(() => _openAtSize(pointSize), $"'{fontPath}'");
    }

    /// <summary>
    /// Loads a font from font data.
    /// </summary>
    /// <param name="renderer">The SDL <c>renderer</c> the font will be drawn with.</param>
    /// <param name="fontData">The raw contents of a font file (<c>*.ttf</c>) — embedded in the assembly as a resource, say.</param>
    /// <param name="pointSize">The size of text used for drawing this font.</param>
    /// <exception cref="Exception">The data couldn't be loaded, or SDL_ttf couldn't be started.</exception>
    public TtfFont(IntPtr renderer, byte[] fontData, int pointSize)
    {
        {
            if (fontData == null || fontData.Length == 0)

                throw new ArgumentException("No font data.", nameof(fontData));

            _renderer = renderer;
            // Copied into memory that outlives this call; every reopen at a new size reads the
            // same block.
            _fontMemory = Marshal.AllocHGlobal(fontData.Length);

            Marshal.Copy(fontData, 0, _fontMemory, fontData.Length);

            int length = fontData.Length;

            _pointSize = pointSize;
            _openAtSize = size =>
            {
                // A fresh stream over the same block for each open. SDL_ttf frees the stream when
                // the font closes, but not the block, which Dispose frees.
                IntPtr fontFile = SDL.SDL_RWFromMem(_fontMemory, length);

                return fontFile == IntPtr.Zero ? IntPtr.Zero : SDL_ttf.TTF_OpenFontRW(fontFile, 1, size); // the 1 requests that the font file be freed when the font is closed
            };
        }

        try
        {
            Open(() => _openAtSize(pointSize), "from memory");
        }
        catch
        {
            // The open failed, so no font refers to the block and nothing else would free it.
            Marshal.FreeHGlobal(_fontMemory);

            _fontMemory = IntPtr.Zero;

            throw;
        }
    }

    /// <summary>
    /// Draws text, with its upper-left corner at the given position (or around its center, if
    /// <paramref name="centered"/>).
    /// </summary>
    public void DrawText(string text, int x, int y, SDL.SDL_Color color, bool centered = false, float scale = 1f)
    {
        if (string.IsNullOrEmpty(text) || _disposed == true)

            return;

        CachedText? cachedText = GetCachedText(text);

        if (cachedText == null)

            return;

        // The cached texture is white, so the color mod can tint it to any color without a
        // separate render per color.
        SDL.SDL_SetTextureColorMod(cachedText.Texture, color.r, color.g, color.b);

        SDL.SDL_SetTextureAlphaMod(cachedText.Texture, color.a);

        // Texture sizes are in the font's finer pixels; dividing by _renderScale gives logical
        // pixels. scale only stretches the drawn rectangle, not the cached texture.
        float width = cachedText.Width * scale / _renderScale, height = cachedText.Height * scale / _renderScale, destX = x;

        // Only x moves; y stays the top edge. The half-width is floored to a whole output pixel: a
        // 15-pixel texture at render scale 2 is 7.5 wide and shifts left by 3.5.
        if (centered)

            destX = x - (float)Math.Floor(width / 2f * _renderScale) / _renderScale;
        // Drawn at an exact position, so a fill that isn't a whole number of pixels is antialiased
        // rather than rounded, and spread out evenly among whatever's drawn in it.
        SDL.SDL_FRect rect = new SDL.SDL_FRect
        {
            x = destX,
            y = y,
            w = width,
            h = height
        };

        SDL.SDL_RenderCopyF(_renderer, cachedText.Texture, IntPtr.Zero, ref rect);
    }

    /// <summary>
    /// Draws text the same as <see cref="DrawText"/>, but with a shadow of the color
    /// <paramref name="shadowColor"/> drawn offset by <paramref name="shadowOffset"/> behind it.
    /// </summary>
    public void DrawTextShadowed(string text, int x, int y, SDL.SDL_Color color, bool centered = false, int shadowOffset = 2, SDL.SDL_Color? shadowColor = null)
    {
        // The default shadow is black at the text's alpha, so it fades along with the text. Both
        // draws use scale 1.
        SDL.SDL_Color drawShadowColor = shadowColor ?? new SDL.SDL_Color
        {
            r = 0,
            g = 0,
            b = 0,
            a = color.a
        };

        // Draw shadow first (offset)
        DrawText(text, x + shadowOffset, y + shadowOffset, drawShadowColor, centered);

        // Draw main text on top
        DrawText(text, x, y, color, centered);
    }

    /// <summary>
    /// Measures how much space the given text takes when drawn (without caching the render).
    /// </summary>
    /// <param name="text">The text to measure, e.g. <c>"Score: 100"</c>.</param>
    /// <returns>The width and height of the text</returns>
    public (int width, int height) GetTextSize(string text)
    {
        if (string.IsNullOrEmpty(text) || _disposed == true)

            return (0, 0);

        if (SDL_ttf.TTF_SizeUTF8(_font, text, out int width, out int height) < 0)
        {
            Console.WriteLine($"Warning: Failed to measure text '{text}': {SDL.SDL_GetError()}");
            return (0, 0);
        }

        // Measured in the font's own, RenderScale-times finer pixels; shrunk back to the size it appears at.
        return ((width + _renderScale - 1) / _renderScale, (height + _renderScale - 1) / _renderScale);
    }

    /// <summary>
    /// Releases the rendered-text cache.
    /// It's safe to do this from time to time (it will just re-render on demand).
    /// </summary>
    public void ClearCache()
    {
        foreach (CachedText cachedText in _cache.Values)

            SDL.SDL_DestroyTexture(cachedText.Texture);

        _cache.Clear();
    }

    /// <summary>
    /// Gets the text as a texture, from the cache if it has already been rendered.
    /// </summary>
    private CachedText? GetCachedText(string text)
    {
        // Try cache first
        if (_cache.TryGetValue(text, out CachedText? cachedText))
        {
            cachedText.LastUsed = ++_useCounter;
            return cachedText;
        }

        // Rendered in white so DrawText's color mod can tint it. Quality and scale changes clear
        // the cache, so the text alone is the key.
        SDL.SDL_Color color = new SDL.SDL_Color
        {
            r = 255,
            g = 255,
            b = 255,
            a = 255
        };

        IntPtr surface = _quality == TextQuality.Solid
            ? SDL_ttf.TTF_RenderUTF8_Solid(_font, text, color)
            : SDL_ttf.TTF_RenderUTF8_Blended(_font, text, color);

        if (surface == IntPtr.Zero)
        {
            Console.WriteLine($"Warning: Failed to render text '{text}': {SDL.SDL_GetError()}");
            return null;
        }

        IntPtr texture = SDL.SDL_CreateTextureFromSurface(_renderer, surface);

        // The surface is freed whether or not the texture was made; only the texture is kept.
        SDL.SDL_FreeSurface(surface);

        if (texture == IntPtr.Zero)
        {
            Console.WriteLine($"Warning: Failed to create texture: {SDL.SDL_GetError()}");
            return null;
        }

        // Blending is on so the alpha mod and the anti-aliased edges take effect.
        SDL.SDL_SetTextureBlendMode(texture, SDL.SDL_BlendMode.SDL_BLENDMODE_BLEND);

        SDL.SDL_QueryTexture(texture, out uint format, out int access, out int width, out int height);

        // Keep the cache from growing without bound (the least recently used string goes first).
        while (_cache.Count >= _maxCachedTexts)
            EvictOldest();

        // Counted only after a successful render. A failed render isn't cached, so it is tried
        // again on every draw.
        CacheMisses++;

        cachedText = new CachedText
        {
            LastUsed = ++_useCounter,
            Texture = texture,
            Width = width,
            Height = height
        };

        _cache[text] = cachedText;

        return cachedText;
    }

    private void EvictOldest()
    {
        // Linear scan for the smallest LastUsed; on an empty cache nothing is removed.
        string? oldest = null;
        long oldestUse = long.MaxValue;

        foreach (KeyValuePair<string, CachedText> pair in _cache)
        {
            if (pair.Value.LastUsed < oldestUse)
            {
                oldestUse = pair.Value.LastUsed;
                oldest = pair.Key;
            }
        }

        if (oldest != null)
        {
            // The texture is destroyed before the entry is dropped, since nothing else holds it.
            SDL.SDL_DestroyTexture(_cache[oldest].Texture);
            _cache.Remove(oldest);
        }
    }

    /// <summary>Releases the font and its rendered-text cache.</summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;

        _disposed = true;

        // Cached textures are destroyed only on an explicit Dispose; from the finalizer, only the
        // font, memory and count are released.
        if (disposing)
        {
            // Clean up managed resources first
            ClearCache();
        }

        // Clean up unmanaged resources
        lock (ttfLock)
        {
            if (_font != IntPtr.Zero)
            {
                SDL_ttf.TTF_CloseFont(_font);
                _font = IntPtr.Zero;
            }

            // Freed only after the font above is closed, since the font reads from this block.
            if (_fontMemory != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_fontMemory);
                _fontMemory = IntPtr.Zero;
            }

            if (_counted == true)
            {
                _counted = false;

                instanceCount--;

                // Quit only if this class started SDL_ttf and no font is left. A program that
                // started SDL_ttf itself keeps it running.
                if (instanceCount == 0 && startedTtf && SDL_ttf.TTF_WasInit() != 0)
                {
                    SDL_ttf.TTF_Quit();
                    startedTtf = false;
                }
            }
        }
    }

    ~TtfFont()
    {
        Dispose(false);
    }

    private void Open(Func<IntPtr> open, string what)
    {
        lock (ttfLock)
        {
            bool startedTtfHere = false;

            // Started here only if it isn't already running; the lock keeps two opens from both
            // starting it.
            if (SDL_ttf.TTF_WasInit() == 0)
            {
                if (SDL_ttf.TTF_Init() < 0)
                    throw new Exception($"Failed to initialize SDL_ttf: {SDL.SDL_GetError()}");

                startedTtfHere = true;
            }

            _font = open();

            if (_font == IntPtr.Zero)
            {
                // Read first, so the reported message is the one from the failed open.
                string error = SDL.SDL_GetError();

                // Don't leave SDL_ttf running if this class started it.
                if (startedTtfHere && instanceCount == 0)
                    SDL_ttf.TTF_Quit();

                throw new Exception($"Failed to load font {what}: {error}");
            }

            // Stays true once any instance has started SDL_ttf, until the last font quits it.
            startedTtf |= startedTtfHere;
            instanceCount++;

            _counted = true;
        }
    }

    private sealed class CachedText
    {
        public IntPtr Texture;
        /// <summary>
        /// Width and Height are in the font's own pixels, RenderScale times the logical size.
        /// </summary>
        public int Width;
        public int Height;
        public long LastUsed;
    }
}
