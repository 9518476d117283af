namespace ELVIRO;

/// <summary>
/// A cell handed to a legend entry's tile function: the cell's own position (0..W-1, 0..H-1) plus
/// checked views of its neighbours.
/// </summary>
public struct TextMapCell
{
    private readonly TextMap _map;

    /// <summary>
    /// A default struct value has no map, so Char and At would throw on it.
    /// </summary>
    internal TextMapCell(TextMap map, int x, int y)
    {
        _map = map;
        X = x;
        Y = y;
    }

    public int X { get; private set; }
    public int Y { get; private set; }

    /// <summary>The character at this cell (the legend's empty character off the body).</summary>
    public char Char => _map.At(X, Y);

    /// <summary>The character at (x + <paramref name="dx"/>, y + <paramref name="dy"/>), likewise.</summary>
    public char At(int dx, int dy) => _map.At(X + dx, Y + dy);

    /// <summary>How many cells directly left of this one hold the same character (0 = a boundary).</summary>
    public int RunLeft
    {
        get
        {
            char c = Char;
            int n = 0;
            while (X - 1 - n >= 0 && _map.At(X - 1 - n, Y) == c) n++;
            return n;
        }
    }

    /// <summary>How many cells directly above this one hold the same character (0 = a boundary).</summary>
    public int RunAbove
    {
        get
        {
            char c = Char;
            int n = 0;
            while (Y - 1 - n >= 0 && _map.At(X, Y - 1 - n) == c) n++;
            return n;
        }
    }
}
