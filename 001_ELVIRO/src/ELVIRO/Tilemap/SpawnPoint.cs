using System.Drawing;

namespace ELVIRO;

/// <summary>
/// A named place in a parsed <see cref="TextMap"/>: a column, a row ((0, 0) is the map's upper-left)
/// and the character the point was read from. What to do with one is the game's decision; the map
/// file only names it and says where it is.
/// </summary>
public sealed class SpawnPoint
{
    public string Name { get; private set; }

    /// <summary>Column inside the parsed map (0 = leftmost).</summary>
    public int X { get; private set; }

    /// <summary>Row inside the parsed map (0 = top row).</summary>
    public int Y { get; private set; }

    /// <summary>The character at the point.</summary>
    public char Char { get; private set; }

    /// <summary>The point as a <see cref="Point"/> in tile coordinates.</summary>
    public Point Tile => new Point(X, Y);

    /// <summary>
    /// Only this assembly can create points, and every property has a private setter, so a point
    /// never changes after construction.
    /// </summary>
    internal SpawnPoint(string name, int x, int y, char c)
    {
        Name = name;
        X = x;
        Y = y;
        Char = c;
    }
}
