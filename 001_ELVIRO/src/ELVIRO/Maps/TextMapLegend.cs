using System;
using System.Collections.Generic;
using System.Linq;

namespace ELVIRO;

/// <summary>
/// Describes which symbol in a text map means what.
///
/// A text level file (for example PlatformTest's Assets/Levels/level1.txt) is a grid of
/// characters, one per tile. A <see cref="TextMapLegend"/> is the key for that file: it says,
/// for each character, which tile goes on which layer of the map, or that the character marks
/// a spawn point (and the limit that spawn is bound by). The characters themselves are entirely
/// up to the person writing the level.
///
/// <code>
/// var legend = new TextMapLegend()
///     .AddLayer("Terrain", collides: true)
///     .AddLayer("Foreground")
///     .AddLayer("Foliage")
///     .Tile('#', "Foreground", 1)                       // a plain tile on one layer
///     .Tile('t', "Terrain", 3).Tile('t', "Foliage", 11) // several layers from one symbol
///     .Spawn('P', "player", min: 1, max: 1);            // 'P' is where the player starts
/// </code>
///
/// Several characters can use the same layer, each putting a different tile there (a tree could
/// be made of 't' terrain on one layer and 'T' foliage on another). Each layer can hold only one
/// tile per character.
///
/// White space (and ';') is reserved: it cannot be used as a symbol, because white space already
/// means "empty" in a text level and ';' starts a comment line.
/// </summary>
public sealed class TextMapLegend
{
    private readonly Dictionary<char, Entry> _entries = new Dictionary<char, Entry>();

    private readonly List<char> _order = new List<char>();

    private readonly List<LayerDef> _layers = new List<LayerDef>();

    /// <summary>
    /// Creates an empty legend.
    /// </summary>
    /// <param name="emptyChar">
    /// The symbol that means "nothing here, on any layer". Defaults to '.'.
    /// </param>
    public TextMapLegend(char emptyChar = '.')
    {
        CheckChar(emptyChar);

        EmptyChar = emptyChar;

        // The empty character is always part of the legend.
        AddEntry(emptyChar).IsEmpty = true;
    }

    /// <summary>
    /// The symbol that means "nothing here, on any layer".
    /// </summary>
    public char EmptyChar { get; private set; }

    /// <summary>
    /// The layers, in the order they were added.
    /// </summary>
    public IReadOnlyList<string> LayerNames => _layers.Select(l => l.Name).ToList();

    /// <summary>
    /// Every character this legend knows about, the empty character included.
    /// </summary>
    public string Characters => new(_order.ToArray());

    /// <summary>
    /// The header keys set with <see cref="HeaderKeys"/>, or null if none were set.
    /// </summary>
    public IReadOnlyList<string> KnownHeaderKeys => _headerKeys;

    /// <summary>
    /// Adds a tile layer. Layers are kept in the order they were added.
    /// </summary>
    /// <param name="name">The name used in the legend and, once loaded, as the layer's name.</param>
    /// <param name="collides">True if a character may be solid on this layer (a wall).</param>
    /// <returns>This legend, ready to chain.</returns>
    public TextMapLegend AddLayer(string name, bool collides = false)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A layer needs a name.", nameof(name));
        }

        if (FindLayer(name) != null)
        {
            throw new ArgumentException($"There is already a layer named '{name}'.", nameof(name));
        }

        _layers.Add(new LayerDef { Name = name, Collides = collides });

        return this;
    }

    /// <summary>
    /// Marks a character as meaning "nothing here", so a text level can draw empty space there.
    /// The empty character already means that one, so this is for any of the other blank symbols
    /// some levels use.
    /// </summary>
    /// <returns>This legend, ready to chain.</returns>
    public TextMapLegend Empty(char c)
    {
        CheckChar(c);

        if (_entries.ContainsKey(c))
        {
            throw new ArgumentException($"The character '{c}' is already in the legend.", nameof(c));
        }

        AddEntry(c).IsEmpty = true;

        return this;
    }

    /// <summary>
    /// Makes a character put one tile of a tile sheet on a layer of the map.
    /// </summary>
    /// <param name="tile">The tile number on the tile sheet: 0 for the first tile, 1 for the next, and so on.</param>
    /// <returns>This legend, ready to chain.</returns>
    public TextMapLegend Tile(char c, string layer, int tile)
    {
        if (tile < 0)
        {
            throw new ArgumentException($"A tile number is 0 or more; got {tile}.", nameof(tile));
        }

        return AddTile(c, layer, tile, null);
    }

    /// <summary>
    /// Makes a character put one tile of a tile sheet on a layer, the tile being computed for the
    /// cell. The function's result is the tile number.
    /// </summary>
    /// <returns>This legend, ready to chain.</returns>
    public TextMapLegend Tile(char c, string layer, Func<TextMapCell, int> choose)
    {
        if (choose == null)
        {
            throw new ArgumentNullException(nameof(choose));
        }

        return AddTile(c, layer, 0, choose);
    }

    /// <summary>
    /// Marks a character as a spawn point. Where it appears in the level, the map records that a
    /// <paramref name="name"/> spawn belongs there (the player, an enemy, a coin, ...).
    /// </summary>
    /// <param name="name">The spawn type: "player", "enemy", "coin", ... Any name.</param>
    /// <param name="min">The least of this type the level must have. 0 makes it optional.</param>
    /// <param name="max">The most of this type the level may have.</param>
    /// <returns>This legend, ready to chain.</returns>
    public TextMapLegend Spawn(char c, string name, int min = 0, int max = int.MaxValue)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A spawn point needs a name.", nameof(name));
        }

        if (min < 0 || max < min)
        {
            throw new ArgumentException($"The limits must satisfy 0 <= min <= max; got min {min}, max {max}.", nameof(max));
        }

        CheckChar(c);

        Entry entry = GetOrAddEntry(c);

        if (entry.HasSpawn)
        {
            throw new ArgumentException($"The character '{c}' is already a spawn point.", nameof(c));
        }

        entry.HasSpawn = true;
        entry.SpawnName = name;
        entry.Min = min;
        entry.Max = max;

        return this;
    }

    /// <summary>
    /// Lists the header keys a level file may set, besides "name", which is never listed.
    /// Keys are trimmed, lower cased and deduplicated.
    /// </summary>
    /// <returns>This legend, ready to chain.</returns>
    public TextMapLegend HeaderKeys(params string[] keys)
    {
        _headerKeys = (keys ?? Array.Empty<string>())
            .Select(k => k.Trim().ToLowerInvariant())
            .Where(k => k.Length > 0 && k != "name")
            .Distinct()
            .ToList();

        return this;
    }

    private List<string> _headerKeys;

    // -- Internal: building and reading legends -----------------------------------------

    internal Entry FindEntry(char c)
    {
        return _entries.TryGetValue(c, out Entry entry) ? entry : null;
    }

    internal IReadOnlyList<LayerDef> Layers => _layers;

    internal IEnumerable<Entry> Entries => _order.Select(c => _entries[c]);

    private LayerDef FindLayer(string name)
    {
        return _layers.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private TextMapLegend AddTile(char c, string layer, int tile, Func<TextMapCell, int> choose)
    {
        CheckChar(c);

        LayerDef def = layer == null ? null : FindLayer(layer);

        if (def == null)
        {
            throw new ArgumentException($"There is no layer named '{layer}'. Add it with AddLayer first.", nameof(layer));
        }

        Entry entry = GetOrAddEntry(c);

        if (entry.Tiles.Any(t => string.Equals(t.Layer, def.Name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException($"The character '{c}' already puts a tile on layer '{def.Name}'.", nameof(layer));
        }

        entry.Tiles.Add(new TilePart { Layer = def.Name, Tile = tile, Choose = choose });

        return this;
    }

    private Entry GetOrAddEntry(char c)
    {
        Entry entry = FindEntry(c);

        if (entry == null)
        {
            return AddEntry(c);
        }

        if (entry.IsEmpty)
        {
            throw new ArgumentException($"The character '{c}' is an empty character and cannot also do something else.", nameof(c));
        }

        return entry;
    }

    private Entry AddEntry(char c)
    {
        var entry = new Entry { Char = c };

        _entries.Add(c, entry);
        _order.Add(c);

        return entry;
    }

    private static void CheckChar(char c)
    {
        // A comment starts with ';'. White space already means "empty"
        // in a text level, so it cannot also be a character that puts a tile.
        if (char.IsWhiteSpace(c) || c == ';')
        {
            throw new ArgumentException(
                $"The character '{c}' cannot be used in a map legend (white space is the same as the empty character, ';' starts a comment line).",
                nameof(c));
        }
    }

    internal sealed class TilePart
    {
        public string Layer;
        public int Tile;
        public Func<TextMapCell, int> Choose;
    }

    internal sealed class Entry
    {
        public char Char;
        public bool IsEmpty;

        public readonly List<TilePart> Tiles = new List<TilePart>();

        public bool HasSpawn;
        public string SpawnName;
        public int Min;
        public int Max = int.MaxValue;
    }

    internal sealed class LayerDef
    {
        public string Name;
        public bool Collides;
    }
}
