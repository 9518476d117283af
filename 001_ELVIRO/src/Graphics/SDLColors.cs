/*
 * Builds SDL_Color values for drawing code: FromRgb packs four bytes into a colour, WithAlpha
 * returns a variant with a new alpha, each named property returns a fixed opaque colour, and
 * GetAllColors gathers those named colours into a dictionary keyed by property name. Nothing is
 * cached and no state is shared, so every call or property read yields an independent struct that
 * callers may change freely. For example, FromRgb(10, 20, 30) yields r 10, g 20, b 30 and, by the
 * default, a 255.
 */
using System.Collections.Generic;

namespace ELVIRO
{
    /**
     * Provides access to a set of standard SDL colors. The colors are defined as static properties
     * in the SDLColors class.
     */
    public class SDLColors
    {
        /// <summary>
        /// Creates an SDL color from RGBA byte components. Alpha defaults to fully opaque.
        /// </summary>
        public static SDL2.SDL.SDL_Color FromRgb(byte r, byte g, byte b, byte a = 255) =>
            new SDL2.SDL.SDL_Color { r = r, g = g, b = b, a = a };

        /// <summary>
        /// Returns a copy of the color with a different alpha, convenient for fades and see-through layers.
        /// </summary>
        public static SDL2.SDL.SDL_Color WithAlpha(SDL2.SDL.SDL_Color color, byte alpha)
        {
            // SDL_Color is a struct passed by value, so this changes only the local copy.
            // WithAlpha(Red, 128) returns r 255, g 0, b 0, a 128, and the caller's colour keeps
            // alpha 255.
            color.a = alpha;
            // Returning the changed copy is the only way the new alpha reaches the caller.
            return color;
        }
        /// <summary>
        /// Each named colour is an expression-bodied getter that builds a new struct on every read
        /// with alpha 255. A colour meant to be see-through has to go through WithAlpha or FromRgb.
        /// </summary>
        public static SDL2.SDL.SDL_Color Red => new SDL2.SDL.SDL_Color { r = 255, g = 0, b = 0, a = 255 };
        public static SDL2.SDL.SDL_Color LightRed => new SDL2.SDL.SDL_Color { r = 255, g = 102, b = 102, a = 255 };
        public static SDL2.SDL.SDL_Color DarkRed => new SDL2.SDL.SDL_Color { r = 139, g = 0, b = 0, a = 255 };

        /// <summary>
        /// Every named colour is grouped as a base, a Light and a Dark shade with its own
        /// hand-picked components. A Light or Dark shade is not worked out from its base, so
        /// changing a base leaves its shades as they are.
        /// </summary>
        public static SDL2.SDL.SDL_Color Green => new SDL2.SDL.SDL_Color { r = 0, g = 255, b = 0, a = 255 };
        public static SDL2.SDL.SDL_Color LightGreen => new SDL2.SDL.SDL_Color { r = 144, g = 238, b = 144, a = 255 };
        public static SDL2.SDL.SDL_Color DarkGreen => new SDL2.SDL.SDL_Color { r = 0, g = 100, b = 0, a = 255 };

        public static SDL2.SDL.SDL_Color Blue => new SDL2.SDL.SDL_Color { r = 0, g = 0, b = 255, a = 255 };
        public static SDL2.SDL.SDL_Color LightBlue => new SDL2.SDL.SDL_Color { r = 173, g = 216, b = 230, a = 255 };
        public static SDL2.SDL.SDL_Color DarkBlue => new SDL2.SDL.SDL_Color { r = 0, g = 0, b = 139, a = 255 };

        public static SDL2.SDL.SDL_Color Yellow => new SDL2.SDL.SDL_Color { r = 255, g = 255, b = 0, a = 255 };
        public static SDL2.SDL.SDL_Color LightYellow => new SDL2.SDL.SDL_Color { r = 255, g = 255, b = 224, a = 255 };
        public static SDL2.SDL.SDL_Color DarkYellow => new SDL2.SDL.SDL_Color { r = 204, g = 204, b = 0, a = 255 };

        public static SDL2.SDL.SDL_Color Cyan => new SDL2.SDL.SDL_Color { r = 0, g = 255, b = 255, a = 255 };
        public static SDL2.SDL.SDL_Color LightCyan => new SDL2.SDL.SDL_Color { r = 224, g = 255, b = 255, a = 255 };
        public static SDL2.SDL.SDL_Color DarkCyan => new SDL2.SDL.SDL_Color { r = 0, g = 139, b = 139, a = 255 };

        public static SDL2.SDL.SDL_Color Magenta => new SDL2.SDL.SDL_Color { r = 255, g = 0, b = 255, a = 255 };
        public static SDL2.SDL.SDL_Color LightMagenta => new SDL2.SDL.SDL_Color { r = 255, g = 182, b = 193, a = 255 };
        public static SDL2.SDL.SDL_Color DarkMagenta => new SDL2.SDL.SDL_Color { r = 139, g = 0, b = 139, a = 255 };

        /// <summary>
        /// The neutrals run from Black (0) through DarkGray (64), Gray (128) and LightGray (211) to
        /// White (255), with the same value in all three channels.
        /// </summary>
        public static SDL2.SDL.SDL_Color White => new SDL2.SDL.SDL_Color { r = 255, g = 255, b = 255, a = 255 };
        public static SDL2.SDL.SDL_Color Black => new SDL2.SDL.SDL_Color { r = 0, g = 0, b = 0, a = 255 };
        public static SDL2.SDL.SDL_Color Gray => new SDL2.SDL.SDL_Color { r = 128, g = 128, b = 128, a = 255 };
        public static SDL2.SDL.SDL_Color LightGray => new SDL2.SDL.SDL_Color { r = 211, g = 211, b = 211, a = 255 };
        public static SDL2.SDL.SDL_Color DarkGray => new SDL2.SDL.SDL_Color { r = 64, g = 64, b = 64, a = 255 };

        public static SDL2.SDL.SDL_Color Orange => new SDL2.SDL.SDL_Color { r = 255, g = 165, b = 0, a = 255 };
        public static SDL2.SDL.SDL_Color LightOrange => new SDL2.SDL.SDL_Color { r = 255, g = 204, b = 153, a = 255 };
        public static SDL2.SDL.SDL_Color DarkOrange => new SDL2.SDL.SDL_Color { r = 204, g = 102, b = 0, a = 255 };

        public static SDL2.SDL.SDL_Color Purple => new SDL2.SDL.SDL_Color { r = 128, g = 0, b = 128, a = 255 };
        public static SDL2.SDL.SDL_Color LightPurple => new SDL2.SDL.SDL_Color { r = 221, g = 160, b = 221, a = 255 };
        public static SDL2.SDL.SDL_Color DarkPurple => new SDL2.SDL.SDL_Color { r = 75, g = 0, b = 130, a = 255 };

        public static SDL2.SDL.SDL_Color Pink => new SDL2.SDL.SDL_Color { r = 255, g = 192, b = 203, a = 255 };
        public static SDL2.SDL.SDL_Color LightPink => new SDL2.SDL.SDL_Color { r = 255, g = 230, b = 238, a = 255 };
        public static SDL2.SDL.SDL_Color DarkPink => new SDL2.SDL.SDL_Color { r = 231, g = 84, b = 128, a = 255 };
        /// <summary>
        /// Adding a named colour above does not add it here. It needs its own entry, or callers
        /// that walk this dictionary will never see it. The keys come from nameof, so renaming a
        /// property also renames its key.
        /// </summary>
        public static Dictionary<string, SDL2.SDL.SDL_Color> GetAllColors()
        {
            // A new dictionary is built on each call, so a caller can add or remove entries
            // without affecting later calls. The collection initializer calls Add for each entry,
            // so a repeated key throws ArgumentException when this method runs, not at compile
            // time.
            return new Dictionary<string, SDL2.SDL.SDL_Color>
            {
                { nameof(Red), Red },
                { nameof(LightRed), LightRed },
                { nameof(DarkRed), DarkRed },
                { nameof(Green), Green },
                { nameof(LightGreen), LightGreen },
                { nameof(DarkGreen), DarkGreen },
                { nameof(Blue), Blue },
                { nameof(LightBlue), LightBlue },
                { nameof(DarkBlue), DarkBlue },
                { nameof(Yellow), Yellow },
                { nameof(LightYellow), LightYellow },
                { nameof(DarkYellow), DarkYellow },
                { nameof(Cyan), Cyan },
                { nameof(LightCyan), LightCyan },
                { nameof(DarkCyan), DarkCyan },
                { nameof(Magenta), Magenta },
                { nameof(LightMagenta), LightMagenta },
                { nameof(DarkMagenta), DarkMagenta },
                { nameof(White), White },
                { nameof(Black), Black },
                { nameof(Gray), Gray },
                { nameof(LightGray), LightGray },
                { nameof(DarkGray), DarkGray },
                { nameof(Orange), Orange },
                { nameof(LightOrange), LightOrange },
                { nameof(DarkOrange), DarkOrange },
                { nameof(Purple), Purple },
                { nameof(LightPurple), LightPurple },
                { nameof(DarkPurple), DarkPurple },
                { nameof(Pink), Pink },
                { nameof(LightPink), LightPink },
                { nameof(DarkPink), DarkPink }
            };
        }

    }
}
