using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace ELVIRO;

/// <summary>
/// The data for one layer of a tile map (<see cref="BaseTileMapInfo"/>): its tiles, whether they
/// collide (<see cref="Collides"/>), and which tile goes where in
/// <see cref="Layout"/>.
/// </summary>
public class BaseTileLayerInfo
{
    public string Name { get; set; }
    /// <summary>
    /// The tile definitions (location + offset) for this layer.
    /// </summary>
    public List<BaseTile> Tiles { get; set; } = new List<BaseTile>();
    /// <summary>Whether the layer's tiles are solid (i.e. the layer is a collision layer).</summary>
    public bool Collides { get; set; }
    /// <summary>The tile map layout of this layer.</summary>
    public BaseTileLayout Layout { get; set; }

    /// <summary>Gets the tile with the given number (its position in <see cref="Tiles"/>), or <c>null</c> if there's no such tile.</summary>
    public BaseTile GetTile(int index)
    {
        // Out-of-range and negative indexes both return null instead of throwing.
        return Tiles.ElementAtOrDefault(index);
    }
}

/// <summary>The tile map layout: a matrix of characters, one per location, each naming a tile by its character (see <see cref="Values"/>).</summary>
public class BaseTileLayout
{
    /// <summary>The number of rows in the tile map.</summary>
    [JsonIgnore]
    public int Rows => Values.GetLength(0);

    /// <summary>The number of columns in the tile map.</summary>
    [JsonIgnore]
    public int Cols => Values.GetLength(1);

    /// <summary>
    /// The raw layout, as supplied in the tile map's JSON file: a list of strings of equal length,
    /// each character being a tile (<c>'*'</c> is tile 0, the next character tile 1, and so on; any character
    /// below <c>'*'</c>, such as <c>' '</c>, is empty, -1); converted into <see cref="Values"/>.
    /// </summary>
    [JsonPropertyName("MapLayout")]
    public List<string> MapLayout
    {
        get => _layout;
        set
        {
            // A new layout drops the converted matrix, so Values is rebuilt from it on the next
            // read.
            _layout = value;
            _mapValues = null;
        }
    }
    protected List<string> _mapLayout { get => MapLayout; set => MapLayout = value; }
    private List<string> _layout = new List<string>();

    /// <summary>The layout itself: a matrix of integers, one per tile location, each naming the tile at that location (converted from the characters in <see cref="MapLayout"/>, and cached).</summary>
    [JsonIgnore]
    public int[,] Values
    {
        get
        {
            // Converted on first read. Rows and Cols read Values too, so a bad layout throws on
            // the first access to any of them.
            if (_mapValues == null)
            {
                this.ConvertLayout();
            }

            return _mapValues;
        }
    }

    private int[,] _mapValues;


    private void ConvertLayout()
    {
        // _mapLayout is a collection of strings numbering from 32 (space) to 126 (tilde) ASCII characters
        if (_mapLayout == null || _mapLayout.Count == 0)
        {
            throw new InvalidDataException($"Map layout cannot be null or empty.");
        }

        if (_mapLayout[0] == null)
        {
            throw new InvalidDataException($"Invalid map layout: line #1 is null.");
        }

        int rows = _mapLayout.Count;
        // The first line sets the width that every other line must match.
        int cols = _mapLayout[0].Length;

        int[,] tempMap = new int[rows, cols];

        // For each line in _mapLayout
        for (int row = 0; row < rows; ++row)
        {
            // Line length must match
            if (_mapLayout[row] == null || _mapLayout[row].Length != cols)
            {
                throw new InvalidDataException($"Invalid map length at line #{row + 1}. Expected {cols}, but got {_mapLayout[row]?.Length ?? 0}.");
            }

            for (int col = 0; col < cols; ++col)
            {
                // '*' (42) is tile 0, so '+' gives 1 and 'A' gives 23; ' ' (32) gives -10, raised
                // to -1 for empty.
                tempMap[row, col] = Math.Max(_mapLayout[row][col] - 42, -1);
            }
        }

        // Assigned only after every line has been checked, so a throw leaves Values unconverted
        // and the next read tries again.
        this._mapValues = tempMap;
    }
}
