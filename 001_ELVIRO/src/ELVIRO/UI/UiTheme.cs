using System;
using SDL2;

namespace ELVIRO.UI {
    /// <summary>
    /// Colors, font and geometry shared by every widget. Every widget reads the
    /// current theme as it draws.
    /// </summary>
    public sealed class UiTheme {
        public TtfFont Font { get; private set; }
        public TtfFont SmallFont { get; private set; }

        /// <summary>
        /// Loads the UI font from a list of candidate names (see FontFinder) and
        /// sizes both faces. Returns false when no font could be found or loaded;
        /// text is then not drawn.
        /// </summary>
        /// <param name="environmentVariable">
        /// Optional override: an environment variable naming a .ttf path to use
        /// first. Null or empty disables the override.
        /// </param>
        /// <param name="size">Point size of the normal UI font.</param>
        /// <param name="smallSize">Point size of the small (tooltip) font.</param>
        /// <param name="candidates">
        /// File names to try in order, for example
        /// { "segoeui.ttf", "arial.ttf", "consola.ttf" }. Pass null or empty to
        /// use a default set.
        /// </param>
        public bool LoadFonts(IntPtr renderer, string environmentVariable = null, int size = 15, int smallSize = 12, params string[] candidates) {
            // Null or empty candidates fall back to this set, tried in order.
            if (candidates == null || candidates.Length == 0)
                candidates = new[] { "segoeui.ttf", "arial.ttf", "consola.ttf", "DejaVuSans.ttf" };
            string path = string.IsNullOrEmpty(environmentVariable) ? FontFinder.Find(candidates) : FontFinder.FindWithOverride(environmentVariable, candidates);
            if (path == null) {
                // The variable is named only when one was given, since only then can setting it
                // help.
                Console.WriteLine("No TrueType font found for the UI" + (string.IsNullOrEmpty(environmentVariable) ? string.Empty : " (set " + environmentVariable + " to a .ttf path)") + ". Text will not be drawn.");
                return false;
            }
            try {
                // The old fonts are released before the new ones are built. If either construction
                // throws, the catch disposes whatever did load, so the theme ends with both fonts
                // or neither.
                DisposeFonts();
                Font = new TtfFont(renderer, path, size);
                SmallFont = new TtfFont(renderer, path, smallSize);
                return true;
            }
            catch (Exception ex) {
                Console.WriteLine("Could not load font " + path + ": " + ex.Message + ". Text will not be drawn.");
                DisposeFonts();
                return false;
            }
        }

        /// <summary>
        /// This can be called repeatedly, because the properties are nulled after disposal and a
        /// later call finds nothing to dispose.
        /// </summary>
        public void DisposeFonts() {
            if (Font != null) Font.Dispose();
            if (SmallFont != null) SmallFont.Dispose();
            Font = null;
            SmallFont = null;
        }

        // base colors
        public SDL.SDL_Color Panel = SDLColors.FromRgb(37, 39, 46);
        public SDL.SDL_Color Dark = SDLColors.FromRgb(26, 28, 33);
        // foreground/background pairs used by the widgets
        public SDL.SDL_Color ButtonBack = SDLColors.FromRgb(62, 66, 78);
        public SDL.SDL_Color ButtonHover = SDLColors.FromRgb(82, 88, 104);
        public SDL.SDL_Color ButtonDown = SDLColors.FromRgb(44, 48, 58);
        public SDL.SDL_Color ButtonOn = SDLColors.FromRgb(52, 110, 190);
        public SDL.SDL_Color Selected = SDLColors.FromRgb(50, 86, 140);
        public SDL.SDL_Color TextSelection = SDLColors.FromRgb(58, 104, 170);
        public SDL.SDL_Color Text = SDLColors.FromRgb(228, 231, 238);
        public SDL.SDL_Color Dim = SDLColors.FromRgb(140, 148, 165);
        public SDL.SDL_Color Disabled = SDLColors.FromRgb(96, 100, 112);
        public SDL.SDL_Color Accent = SDLColors.FromRgb(255, 214, 60);
        public SDL.SDL_Color Line = SDLColors.FromRgb(70, 74, 86);
        /// <summary>
        /// This is the only translucent color: black at alpha 120 of 255, so whatever lies under it
        /// stays partly visible.
        /// </summary>
        public SDL.SDL_Color Overlay = new SDL.SDL_Color { r = 0, g = 0, b = 0, a = 120 };
        public SDL.SDL_Color TooltipBack = SDLColors.FromRgb(20, 22, 27);
        // geometry
        public int ControlHeight = 26;
        public int RowHeight = 24;
        public int HeaderHeight = 26;
        public int Padding = 8;

        public UiTheme() { }

        /// <summary>
        /// Every widget reads this at draw time (UiDraw.Theme is not cached), so assigning a new
        /// theme takes effect on the next draw.
        /// </summary>
        public static UiTheme Current { get; set; } = new UiTheme();
    }
}
