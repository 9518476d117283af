using System;
using System.Drawing;

namespace ELVIRO
{
    public interface IKeyboardSource
    {
        int GetKeys(byte[] destination);
    }

    /// <summary>
    /// A waveform generator. Next returns the next sample, in [-1, 1].
    /// </summary>
    public interface IOscillator
    {
        float Next();
    }

    /// <summary>
    /// What an input was bound to.
    /// </summary>
    public enum InputBindingKind
    {
        Key = 0,
        MouseButton = 1,
        GamepadButton = 2,
        GamepadAxisPositive = 3,
        GamepadAxisNegative = 4
    }

    public enum MouseButton
    {
        /// <summary>
        /// These values do not follow SDL's button numbering (left 1, middle 2, right 3), so
        /// convert between them rather than casting.
        /// </summary>
        Left = 0,
        Right = 1,
        Middle = 2,
    }

    public enum PrimitiveShape
    {
        Rect = 0,
        Point = 1,
        Line = 2,
        Circle = 3,
    }

    public enum STARFIELD_TYPE
    {
        /// <summary>
        /// No explicit values are given, so the declaration order sets the numbers; add new entries
        /// only at the end.
        /// </summary>
        TOP_DOWN,
        BOTTOM_UP,
        LEFT_RIGHT,
        RIGHT_LEFT,
        CENTER_OUT,
        DIAG_DOWN_LEFT,
        DIAG_DOWN_RIGHT,
        DIAG_UP_LEFT,
        DIAG_UP_RIGHT
    }

    /// <summary>
    /// Sampling quality for scaled textures, mirroring SDL_ScaleMode.
    /// </summary>
    public enum ScaleQuality
    {
        /// <summary>
        /// Keep these values in SDL_ScaleMode's order so that a cast between the two stays valid.
        /// </summary>
        Nearest = 0,
        Linear = 1,
        Best = 2
    }

    public enum ScrollDirection
    {
        Left = 0,
        Right = 1,
        Up = 2,
        Down = 3,
    }

    public enum TextQuality
    {
        Solid = 0,
        Blended = 1,
    }

    /// <summary>
    /// Per-tile collision flags for tile maps.
    /// </summary>
    [System.Flags]
    public enum TileFlags
    {
        /// <summary>
        /// These are bit flags and can be combined. For example, Solid | Hazard is 5.
        /// </summary>
        None = 0,
        Solid = 1 << 0,
        OneWay = 1 << 1,
        Hazard = 1 << 2,
    }

    /// <summary>
    /// How a logic grid's world is projected onto the screen. Orthogonal is a plain top-down grid;
    /// Isometric uses the 2:1 diamond projection.
    /// </summary>
    public enum TileProjection
    {
        Orthogonal = 0,
        Isometric = 1,
    }
}
