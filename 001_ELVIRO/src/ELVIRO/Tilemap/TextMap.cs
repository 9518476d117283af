using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ELVIRO;

/// <summary>
/// A map read from a text file. The header (above the <c>---</c> line) holds <c>key = value</c>
/// settings; <c>name</c> is always allowed, any other key must be one the legend knows. Header lines
/// starting with <c>;</c> and body lines starting with <c>;</c> are comments. The body has one text
/// row per line and one character per tile column; shorter rows and spaces are empty cells. What each
/// character draws and which spawn point it marks comes from the <see cref="TextMapLegend"/>.
/// </summary>
public sealed class TextMap
{
    // _cells[y, x] is the character at that cell.
    private readonly TextMapLegend _legend;
    /// <summary>
    /// Indexed [row, column]. Rows shorter than Width are padded with the legend's empty character.
    /// </summary>
    private readonly char[,] _cells;

    /// <summary>The spawn points found while parsing, in reading order (top row first, left to right).</summary>
    private readonly List<SpawnPoint> _spawns = new List<SpawnPoint>();

    /// <summary>The raw header entries: lower-cased key -> value text.</summary>
    private readonly Dictionary<string, string> _header = new Dictionary<string, string>();

    /// <summary>Which line each header key was written on, for error messages.</summary>
    private readonly Dictionary<string, int> _headerLines = new Dictionary<string, int>();

    private TextMap(TextMapLegend legend, string source, int width, int height)
    {
        _legend = legend;
        Source = source;
        Width = width;
        Height = height;
        _cells = new char[height, width];
    }

    /// <summary>The file's path, or the name the text was parsed from (for error messages).</summary>
    public string Source { get; private set; }

    /// <summary>
    /// The map's name: the header's <c>name = ...</c>, or the source's file name without extension.
    /// </summary>
    public string Name { get; private set; }

    /// <summary>How many tile columns the body has (the widest row, in character cells).</summary>
    public int Width { get; private set; }

    /// <summary>How many tile rows the body has.</summary>
    public int Height { get; private set; }

    /// <summary>The legend this map was decoded with.</summary>
    public TextMapLegend Legend => _legend;

    /// <summary>The character at a cell, or the legend's empty character off the body.</summary>
    public char At(int x, int y)
    {
        // Reads outside the body act as empty cells, so neighbour lookups at the edges need no
        // bounds check.
        if (x < 0 || y < 0 || x >= Width || y >= Height)
            return _legend.EmptyChar;
        return _cells[y, x];
    }

    /// <summary>Every spawn point, in reading order.</summary>
    public IReadOnlyList<SpawnPoint> Spawns => _spawns;

    /// <summary>The spawn points with the given name, in reading order.</summary>
    public List<SpawnPoint> GetSpawns(string name) =>
        _spawns.Where(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>The first spawn point with the given name, or null.</summary>
    public SpawnPoint FindSpawn(string name) =>
        _spawns.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The header entries, lower-cased key -> value.</summary>
    public IReadOnlyDictionary<string, string> Header => _header;

    /// <summary>The header's value for a key, or the fallback when the key is absent.</summary>
    public string GetHeader(string key, string fallback = null) =>
        key != null && _header.TryGetValue(key.Trim().ToLowerInvariant(), out string v) ? v : fallback;

    /// <summary>
    /// The header's value for a key as a whole number, or the fallback when the key is absent.
    /// A value that is not a whole number or is below <c>min</c> is an error naming <c>Source</c> and the line.
    /// </summary>
    public int GetHeaderInt(string key, int fallback, int min = int.MinValue)
    {
        string text = GetHeader(key);
        if (text == null)
            return fallback;
        string k = key.Trim().ToLowerInvariant();
        // Header values are already trimmed. NumberStyles.Integer still allows a leading sign, and
        // the invariant culture keeps parsing the same on every machine.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) || value < min)
        {
            string need = min == int.MinValue ? "a whole number"
                : min == 1 ? "a positive whole number"
                : "a whole number of at least " + min;
            // _headerLines always has k here, because it is filled together with _header.
            throw new InvalidDataException($"{Source}, line {_headerLines[k]}: '{k}' must be {need}, got '{text}'.");
        }
        return value;
    }

    /// <summary>Parses a map file; messages name <paramref name="path"/> and the line number.</summary>
    public static TextMap Load(string path, TextMapLegend legend)
    {
        if (path == null)
            throw new ArgumentNullException(nameof(path));
        return Parse(File.ReadAllText(path), path, legend);
    }

    /// <summary>
    /// Parses map text. The header runs to the first <c>---</c> line; every other non-comment line
    /// is a row of the body. Malformed header lines, unknown or repeated header keys, unknown
    /// characters, an empty body and spawn counts outside the legend's bounds are errors (naming
    /// <paramref name="source"/> and the line).
    /// </summary>
    public static TextMap Parse(string text, string source, TextMapLegend legend)
    {
        if (text == null) throw new ArgumentNullException(nameof(text));
        if (legend == null) throw new ArgumentNullException(nameof(legend));
        source = source ?? "map";

        // CRLF and lone CR become LF first, so a file's row count does not depend on its line
        // endings.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        // ---- The header: "key = value" lines, up to the "---" separator. ----
        int separator = Array.FindIndex(lines, l => l.Trim() == "---");
        // Without a "---" line, separator is -1. The header loop then runs zero times and the
        // whole file is body.
        int bodyStart = separator + 1;

        var header = new Dictionary<string, string>();
        var headerLines = new Dictionary<string, int>();
        for (int i = 0; i < separator; i++)
        {
            string line = lines[i].Trim();
            // Header lines are trimmed before the ";" test, so indented comments are allowed
            // there. Body lines are not trimmed, so an indented ";" is a row and must be a legend
            // character.
            if (line.Length == 0 || line.StartsWith(";")) continue; // blank lines and "; comments".
            // Only the first '=' splits, so a value may itself contain '='.
            int eq = line.IndexOf('=');
            if (eq < 0)
                throw new InvalidDataException($"{source}, line {i + 1}: expected 'key = value' in the header, got '{line}'.");
            string key = line.Substring(0, eq).Trim().ToLowerInvariant();
            string val = line.Substring(eq + 1).Trim();
            // Besides "name", only the keys the legend knows are accepted, so a typo is caught.
            if (legend.KnownHeaderKeys != null && key != "name" && !legend.KnownHeaderKeys.Contains(key))
                throw new InvalidDataException($"{source}, line {i + 1}: unknown header key '{key}' (known: {string.Join(", ", new[] { "name" }.Concat(legend.KnownHeaderKeys))}).");
            if (header.ContainsKey(key))
                throw new InvalidDataException($"{source}, line {i + 1}: the header key '{key}' appears twice (first on line {headerLines[key]}).");
            header[key] = val;
            headerLines[key] = i + 1;
        }
        var contentLines = new List<string>();
        var contentNumbers = new List<int>();
        for (int i = bodyStart; i < lines.Length; i++)
        {
            // A body row is a drawing (trailing spaces are width and must survive), so the only
            // thing stripped here is whole-line comments.
            if (lines[i].StartsWith(";")) continue;
            contentLines.Add(lines[i]);
            contentNumbers.Add(i + 1);
        }
        // Blank lines at the end of the file are not part of the map.
        while (contentLines.Count > 0 && contentLines[contentLines.Count - 1].Trim().Length == 0)
        {
            contentLines.RemoveAt(contentLines.Count - 1);
            contentNumbers.RemoveAt(contentNumbers.Count - 1);
        }
        if (contentLines.Count == 0)
            throw new InvalidDataException($"{source}: the map has no rows.");

        // Trailing spaces count toward the width.
        int width = contentLines.Max(r => r.Length);
        var map = new TextMap(legend, source, width, contentLines.Count);
        foreach (var kv in header) map._header[kv.Key] = kv.Value;
        foreach (var kv in headerLines) map._headerLines[kv.Key] = kv.Value;
        // An empty name falls back to the file name. A null source was already replaced by "map".
        map.Name = header.TryGetValue("name", out string name) && name.Length > 0
            ? name : Path.GetFileNameWithoutExtension(source);

        var spawnCounts = new Dictionary<char, int>();
        for (int row = 0; row < map.Height; row++)
        {
            for (int column = 0; column < map.Width; column++)
            {
                // Padding and spaces both become EmptyChar, so the legend must have an entry for
                // it, or any short row or space is an unknown character.
                char c = column < contentLines[row].Length ? contentLines[row][column] : legend.EmptyChar;
                if (c == ' ') c = legend.EmptyChar;
                TextMapLegend.Entry entry = legend.FindEntry(c);
                if (entry == null)
                    throw new InvalidDataException($"{source}, line {contentNumbers[row]}, column {column + 1}: unknown character '{c}'. Known characters: {legend.Characters}");

                map._cells[row, column] = c;
                if (entry.HasSpawn)
                {
                    map._spawns.Add(new SpawnPoint(entry.SpawnName, column, row, c));
                    spawnCounts.TryGetValue(c, out int spawnCount);
                    spawnCounts[c] = spawnCount + 1;
                }
            }
        }
        // Every spawn character must appear as often as its legend entry allows.
        foreach (var entry in legend.Entries.Where(e => e.HasSpawn))
        {
            // A spawn character never seen counts as 0, so a Min above 0 is enforced even when the
            // character is absent.
            spawnCounts.TryGetValue(entry.Char, out int count);
            if (count < entry.Min || count > entry.Max)
            {
                string need = entry.Min == entry.Max ? $"exactly {entry.Min}"
                    : count < entry.Min ? $"at least {entry.Min}" : $"at most {entry.Max}";
                throw new InvalidDataException($"{source}: a map needs {need} '{entry.Char}' ({entry.SpawnName}), found {count}.");
            }
        }

        return map;
    }

    /// <summary>
    /// Stamps the body into the layers the legend names: every layer is map-sized and starts empty
    /// (-1), then each cell's legend tiles are written to their layers. Layers are returned in the
    /// legend's order, named after it.
    /// </summary>
    public List<BaseTileMap.LayerData> BuildLayers()
    {
        var result = new List<BaseTileMap.LayerData>();
        var byName = new Dictionary<string, BaseTileMap.LayerData>(StringComparer.OrdinalIgnoreCase);
        foreach (TextMapLegend.LayerDef def in _legend.Layers)
        {
            BaseTileMap.LayerData layer = GenericTileMap.CreateLayer(Width, Height, def.Collides, def.Name);
            // Every cell starts as NODRAW, so cells whose character draws nothing stay empty.
            GenericTileMap.FillMap(layer.Map, BaseTileMap.NODRAW);
            result.Add(layer);
            byName[def.Name] = layer;
        }

        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                char c = _cells[y, x];
                TextMapLegend.Entry entry = _legend.FindEntry(c);
                if (entry == null || entry.Tiles.Count == 0)
                    continue; // the cell draws nothing.

                var cell = new TextMapCell(this, x, y);
                foreach (TextMapLegend.TilePart part in entry.Tiles)
                {
                    // A Choose function, when set, overrides the fixed Tile and is given the cell
                    // being stamped.
                    int tile = part.Choose != null ? part.Choose(cell) : part.Tile;

                    // A tile number is 0 or more; -1 means nothing is drawn.
                    if (tile < BaseTileMap.NODRAW)
                        throw new InvalidDataException($"{Source}: the tile for '{c}' at column {x + 1}, row {y + 1} came out as {tile} (a tile number is 0 or more, or NODRAW).");
                    // The layer lookup ignores case. A part naming a layer the legend does not
                    // define throws here. A later part on the same layer overwrites an earlier
                    // one.
                    byName[part.Layer].Map[y, x] = tile;
                }
            }
        }
        return result;
    }

    /// <summary>Adds the built layers to a tile map, in the legend's order.</summary>
    public void AddLayersTo(GenericTileMap map)
    {
        if (map == null) throw new ArgumentNullException(nameof(map));
        // Every call builds new layers, so calling twice adds a second set.
        foreach (BaseTileMap.LayerData layer in BuildLayers())
            map.AddLayer(layer);
    }
}
