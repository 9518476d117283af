using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ELVIRO.Interfaces;

namespace ELVIRO;

/// <summary>
/// One tile layer of a map, as saved in a <c>.tilemap.json</c> file.
///
/// <para>Every cell holds the index of the tile to draw there: counting row by row across the
/// tile sheet, starting at 0 for the top left tile, or -1.</para>
/// </summary>
public sealed class TileMapLayerData
{
    /// <summary>
    /// True if the tiles on this layer collide.
    /// </summary>
    public bool Collides { get; set; }

    public string Name { get; set; } = "Layer";

    public bool Visible { get; set; } = true;

    /// <summary>
    /// 1 scrolls with the camera, below 1 it lags behind (a distant background), 0 stays put.
    /// </summary>
    public float ScrollFactorX { get; set; } = 1f;

    public float ScrollFactorY { get; set; } = 1f;

    /// <summary>
    /// The cells, left to right within a row, rows from the top, each row a comma separated list
    /// of tile numbers, where -1 means no tile.
    /// </summary>
    public List<string> Rows { get; set; } = new List<string>();

    public void SetFrom(int[,] map)
    {
        if (map == null)
        {
            throw new ArgumentNullException(nameof(map));
        }

        Rows = new List<string>();

        var row = new StringBuilder();

        for (int y = 0; y < map.GetLength(0); y++)
        {
            row.Clear();

            for (int x = 0; x < map.GetLength(1); x++)
            {
                if (x > 0)
                {
                    row.Append(',');
                }

                row.Append(map[y, x].ToString(CultureInfo.InvariantCulture));
            }

            Rows.Add(row.ToString());
        }
    }

    /// <summary>
    /// Reads the rows back into a <c>[height, width]</c> array, index by row, column by column.
    /// </summary>
    /// <param name="width">The width of the map, in cells.</param>
    /// <param name="height">The height of the map, in cells.</param>
    /// <param name="source">The file the data came from, for an error message.</param>
    public int[,] ToArray(int width, int height, string source = null)
    {
        string origin = (source == null ? string.Empty : source + ": ") + $"layer '{Name}'";

        if (Rows == null || Rows.Count != height)
        {
            throw new InvalidDataException($"{origin} has {(Rows == null ? 0 : Rows.Count)} rows, the map has {height}.");
        }

        var map = new int[height, width];

        for (int y = 0; y < height; y++)
        {
            string[] cells = (Rows[y] ?? string.Empty).Split(',');

            if (cells.Length != width)
            {
                throw new InvalidDataException($"{origin}, row {y + 1} has {cells.Length} tiles, the map is {width} wide.");
            }

            for (int x = 0; x < width; x++)
            {
                if (!int.TryParse(cells[x].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int tile) || tile < -1)
                {
                    throw new InvalidDataException($"{origin}, row {y + 1}, column {x + 1}: '{cells[x]}' is not a tile number (0 or more, or -1 for empty).");
                }

                map[y, x] = tile;
            }
        }

        return map;
    }
}

/// <summary>
/// A kind of spawn point and how many of it a map must hold.
/// </summary>
public sealed class SpawnTypeData
{
    /// <summary>
    /// "player", "enemy", "coin", or any other name the map's user has invented.
    /// </summary>
    public string Name { get; set; } = "spawn";

    /// <summary>
    /// The most of this type the map may hold.
    /// </summary>
    public int Limit { get; set; }
}

/// <summary>
/// One spawn point on the map, and the properties set on it. The properties are just text to
/// the library: what a property means is up to the game that loads the map.
/// </summary>
public sealed class SpawnData
{
    /// <summary>
    /// The type of spawn point, "player", "contactTrigger", ...
    /// </summary>
    public string Type { get; set; } = string.Empty;

    public int X { get; set; }

    public int Y { get; set; }

    /// <summary>
    /// Properties set on this spawn point, for what a game makes of them (a warping point's
    /// map, a contact trigger's target tile, ...). Absent from older maps.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string> Properties { get; set; }

    [JsonIgnore]
    public Point Cell => new Point(X, Y);

    [JsonIgnore]
    public bool HasProperties => Properties != null && Properties.Count > 0;

    /// <summary>
    /// A property's text, or <paramref name="fallback"/> if it is not set. Trimmed.
    /// </summary>
    public string GetProperty(string key, string fallback = null)
    {
        if (Properties != null && key != null
            && Properties.TryGetValue(key, out string value) && !string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }

        return fallback;
    }

    public bool HasProperty(string key)
    {
        return GetProperty(key, null) != null;
    }

    /// <summary>
    /// A property as a whole number, or
    /// <paramref name="fallback"/> if it is not one, or is outside <paramref name="min"/> or
    /// <paramref name="max"/>.
    /// </summary>
    public int GetInt(string key, int fallback, int min = int.MinValue, int max = int.MaxValue)
    {
        return int.TryParse(GetProperty(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            && value >= min && value <= max ? value : fallback;
    }

    /// <summary>
    /// A property as a number, or <paramref name="fallback"/> if it is not one, or is outside
    /// <paramref name="min"/> or <paramref name="max"/>.
    /// </summary>
    public float GetFloat(string key, float fallback, float min = float.MinValue, float max = float.MaxValue)
    {
        return float.TryParse(GetProperty(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
            && !float.IsNaN(value) && value >= min && value <= max ? value : fallback;
    }

    public bool GetBool(string key, bool fallback)
    {
        switch ((GetProperty(key) ?? string.Empty).ToLowerInvariant())
        {
            case "true" or "yes" or "on" or "1":
                return true;

            case "false" or "no" or "off" or "0":
                return false;

            default:
                return fallback;
        }
    }

    public SpawnData Clone()
    {
        return new SpawnData
        {
            Type = Type,
            X = X,
            Y = Y,
            Properties = HasProperties
                ? new Dictionary<string, string>(Properties)
                : null
        };
    }
}

/// <summary>
/// The animation of one tile on the map's tile sheet: it cycles through its <see cref="Frames"/>
/// (tile numbers of the same sheet), holding each for <see cref="TicksPerFrame"/> animation ticks.
/// </summary>
public sealed class TileAnimationData
{
    /// <summary>
    /// The number of ticks each frame is held for by new animations.
    /// </summary>
    public const int DefaultTicksPerFrame = 8;

    /// <summary>
    /// The tile number that animates (0 for the first tile).
    /// </summary>
    public int Tile { get; set; }

    /// <summary>
    /// The frames of the animation: a comma separated list of tile numbers, cycled in order. A
    /// frame may be the tile itself again, to hold longer.
    /// </summary>
    public string Frames { get; set; } = string.Empty;

    /// <summary>
    /// How many animation ticks each frame is held for. 1 draws a new frame every tick.
    /// </summary>
    public int TicksPerFrame { get; set; } = DefaultTicksPerFrame;

    public static TileAnimationData Create(int tile, IEnumerable<int> frames, int ticksPerFrame)
    {
        var data = new TileAnimationData { Tile = tile, TicksPerFrame = ticksPerFrame };

        data.SetFrames(frames);

        return data;
    }

    /// <summary>
    /// The frames as tile numbers, in the order they cycle.
    /// </summary>
    public int[] GetFrames()
    {
        var frames = new List<int>();

        foreach (string part in (Frames ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int frame) || frame < 0)
            {
                throw new InvalidDataException($"Animation of tile {Tile}: '{part}' is not a tile number (0 or more).");
            }

            frames.Add(frame);
        }

        return frames.ToArray();
    }

    public void SetFrames(IEnumerable<int> frames)
    {
        if (frames == null)
        {
            throw new ArgumentNullException(nameof(frames));
        }

        var text = new StringBuilder();

        foreach (int frame in frames)
        {
            if (text.Length > 0)
            {
                text.Append(',');
            }

            text.Append(frame.ToString(CultureInfo.InvariantCulture));
        }

        Frames = text.ToString();
    }

    public TileAnimationData Clone()
    {
        return new TileAnimationData { Tile = Tile, Frames = Frames, TicksPerFrame = TicksPerFrame };
    }

    /// <summary>
    /// Throws InvalidDataException if the data is not the shape a frame string is saved in (the
    /// tile sheets themselves are checked once a map's tiles are set).
    /// </summary>
    public void Validate(string source = null)
    {
        string origin = (source == null ? string.Empty : source + ": ") + $"animation of tile {Tile}";

        if (Tile < 0)
        {
            throw new InvalidDataException($"{origin}: the tile number must be 0 or more.");
        }

        if (TicksPerFrame < 1)
        {
            throw new InvalidDataException($"{origin}: ticks per frame must be at least 1 (it is {TicksPerFrame}).");
        }

        if (GetFrames().Length == 0)
        {
            throw new InvalidDataException($"{origin} has no frames.");
        }
    }
}

/// <summary>
/// A tile/collision map, as saved in a <c>.tilemap.json</c> file by the map editor.
///
/// <para>This is pure data: it knows nothing about SDL or how a map is drawn. Turning it into a
/// drawable map means opening <see cref="TileSheet"/> with a renderer, which is the job of
/// <see cref="CreateMap(IntPtr, ISoundManager, int, int, string)"/> and of
/// <see cref="GenericTileMap"/> and <see cref="IsometricTileMap"/>. This class never calls SDL,
/// so it can be loaded and checked without a window.</para>
/// </summary>
public sealed class TileMapData
{
    /// <summary>
    /// The version an editor writes. Older files are read with the fields they have (missing
    /// ones take their defaults); a newer file is refused.
    /// </summary>
    public const int CurrentVersion = 1;

    public int Version { get; set; } = CurrentVersion;

    public string Name { get; set; } = "Untitled";

    /// <summary>
    /// Which space the map's cells are laid out in: a straight grid, or diamonds on a single
    /// isometric plane.
    /// </summary>
    public TileProjection Projection { get; set; }

    /// <summary>
    /// The tile sheet PNG the map draws with: relative to the map file, forward slashes.
    /// Empty if the map draws nothing.
    /// </summary>
    public string TileSheet { get; set; } = string.Empty;

    /// <summary>
    /// The width of one tile, in pixels.
    /// </summary>
    public int TileWidth { get; set; } = 32;

    /// <summary>
    /// The height of one tile, in pixels.
    /// </summary>
    public int TileHeight { get; set; } = 32;

    /// <summary>
    /// The width of the map, in cells.
    /// </summary>
    public int MapWidth { get; set; } = 40;

    /// <summary>
    /// The height of the map, in cells.
    /// </summary>
    public int MapHeight { get; set; } = 25;

    public List<TileMapLayerData> Layers { get; set; } = new List<TileMapLayerData>();

    public List<SpawnTypeData> SpawnTypes { get; set; } = new List<SpawnTypeData>();

    public List<SpawnData> Spawns { get; set; } = new List<SpawnData>();

    /// <summary>
    /// The cells where each spawn type has been placed, in placement order.
    /// </summary>
    public List<Point> GetSpawns(string type)
    {
        var cells = new List<Point>();

        if (Spawns != null)
        {
            foreach (SpawnData spawn in Spawns)
            {
                if (spawn.Type == type)
                {
                    cells.Add(new Point(spawn.X, spawn.Y));
                }
            }
        }

        return cells;
    }

    /// <summary>
    /// Every spawn of a type, in placement order, with its properties.
    /// </summary>
    public List<SpawnData> GetSpawnData(string type)
    {
        var found = new List<SpawnData>();

        if (Spawns != null)
        {
            foreach (SpawnData spawn in Spawns)
            {
                if (spawn != null && spawn.Type == type)
                {
                    found.Add(spawn);
                }
            }
        }

        return found;
    }

    /// <summary>
    /// The first spawn of a type, or null if the map has none.
    /// </summary>
    public Point? FindSpawn(string type)
    {
        var cells = GetSpawns(type);

        return cells.Count == 0 ? (Point?)null : cells[0];
    }

    /// <summary>
    /// A value set up in the map's properties, or <paramref name="fallback"/> if it is not set.
    /// The properties are just text: what they mean is up to the game that loads the map.
    /// </summary>
    /// <param name="key">The property name.</param>
    public string GetProperty(string key, string fallback = null)
    {
        return Properties != null && Properties.TryGetValue(key, out string value) ? value : fallback;
    }

    /// <summary>
    /// A map property as a whole number: <paramref name="fallback"/> if it is not set, is not one,
    /// or is below <paramref name="min"/>. The editor keeps such properties as text.
    /// </summary>
    public int GetPropertyInt(string key, int fallback, int min = int.MinValue)
    {
        return int.TryParse(GetProperty(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            && value >= min ? value : fallback;
    }

    public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// The tiles that change the image they draw over time, most maps having none.
    /// </summary>
    public List<TileAnimationData> Animations { get; set; } = new List<TileAnimationData>();

    /// <summary>
    /// The overhang set for each tile, by tile number.
    /// </summary>
    public Dictionary<int, int> TileOverhangs { get; set; } = new Dictionary<int, int>();

    /// <summary>
    /// Reads a map file. Data that cannot be a map throws InvalidDataException, one that the
    /// disk refuses with the disk's own exception.
    /// </summary>
    public static TileMapData Load(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The tile map file was not found.", path);
        }

        return Parse(File.ReadAllText(path), path);
    }

    /// <summary>
    /// Reads a map from its text. <paramref name="sourceName"/> names it in errors.
    /// </summary>
    public static TileMapData Parse(string text, string sourceName)
    {
        if (text == null)
        {
            throw new ArgumentNullException(nameof(text));
        }

        string source = string.IsNullOrEmpty(sourceName) ? "tile map" : sourceName;

        TileMapData data;

        try
        {
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            if (!text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith("{", StringComparison.Ordinal))
            {
                throw new InvalidDataException($"{Path.GetFileName(source)} is not a .tilemap.json map file. (Text levels such as PlatformTest's Assets\\Levels\\level1.txt are read by the game's own legend, so the editor cannot open them. Open MapEditor\\Samples\\level1.tilemap.json instead.)");
            }

            data = JsonSerializer.Deserialize<TileMapData>(text, options);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException($"{source} is not a valid tile map file: {exception.Message}", exception);
        }

        if (data == null)
        {
            throw new InvalidDataException($"{source} is empty.");
        }

        if (data.Version > CurrentVersion)
        {
            throw new InvalidDataException($"{source} was saved by a newer version of the map editor (file version {data.Version}, this library reads up to {CurrentVersion}).");
        }

        if (data.MapWidth <= 0 || data.MapHeight <= 0 || data.TileWidth <= 0 || data.TileHeight <= 0)
        {
            throw new InvalidDataException($"{source}: the map size and the tile size must be greater than 0.");
        }

        if (data.Layers == null)
        {
            data.Layers = new List<TileMapLayerData>();
        }

        if (data.SpawnTypes == null)
        {
            data.SpawnTypes = new List<SpawnTypeData>();
        }

        if (data.Spawns == null)
        {
            data.Spawns = new List<SpawnData>();
        }

        if (data.Properties == null)
        {
            data.Properties = new Dictionary<string, string>();
        }

        if (data.Animations == null)
        {
            data.Animations = new List<TileAnimationData>();
        }

        if (data.TileOverhangs == null)
        {
            data.TileOverhangs = new Dictionary<int, int>();
        }

        var animated = new HashSet<int>();

        foreach (var animation in data.Animations)
        {
            if (animation == null)
            {
                throw new InvalidDataException($"{source}: an animation entry is empty.");
            }

            animation.Validate(source);

            if (!animated.Add(animation.Tile))
            {
                throw new InvalidDataException($"{source}: tile {animation.Tile} has two animations.");
            }
        }

        foreach (var spawn in data.Spawns)
        {
            if (spawn == null || string.IsNullOrEmpty(spawn.Type))
            {
                throw new InvalidDataException($"{source}: a spawn marker has no type.");
            }

            if (spawn.X < 0 || spawn.Y < 0 || spawn.X >= data.MapWidth || spawn.Y >= data.MapHeight)
            {
                throw new InvalidDataException($"{source}: spawn '{spawn.Type}' at {spawn.X},{spawn.Y} is outside the map.");
            }
        }

        // Every layer, so a bad row is reported while the file is opened, not while it draws.
        foreach (var layer in data.Layers)
        {
            layer.ToArray(data.MapWidth, data.MapHeight, source);
        }

        return data;
    }

    public void Save(string path)
    {
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,

            // "Assets\Levels\level1.png", not "Assets\u005cLevels\u005clevel1.png".
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        File.WriteAllText(path, JsonSerializer.Serialize(this, options));
    }

    /// <summary>
    /// <see cref="TileSheet"/> as a path, relative paths taken from the folder the map is in.
    /// </summary>
    public string ResolveSheetPath(string mapPath)
    {
        if (string.IsNullOrWhiteSpace(TileSheet))
        {
            return string.Empty;
        }

        string path = TileSheet.Replace('/', Path.DirectorySeparatorChar);

        if (Path.IsPathRooted(path))
        {
            return path;
        }

        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(mapPath)) ?? string.Empty, path));
    }

    /// <summary>
    /// Adds this map's layers to <paramref name="map"/>, in the order they are listed. Use it
    /// when the tile sheet is already loaded;
    /// <see cref="CreateMap(IntPtr, ISoundManager, int, int, string)"/> does the same after it has
    /// opened the tile sheet.
    /// </summary>
    public void AddLayersTo(GenericTileMap map)
    {
        if (map == null)
        {
            throw new ArgumentNullException(nameof(map));
        }

        foreach (var layer in Layers)
        {
            BaseTileMap.LayerData made = GenericTileMap.CreateLayer(MapWidth, MapHeight, layer.Collides, layer.Name);

            made.Map = layer.ToArray(MapWidth, MapHeight);
            made.Visible = layer.Visible;
            made.ScrollFactorX = layer.ScrollFactorX;
            made.ScrollFactorY = layer.ScrollFactorY;

            map.AddLayer(made);
        }
    }

    /// <summary>
    /// Makes the map's animated tiles cycle, with the frames and speed the editor set for them.
    /// <see cref="CreateMap(IntPtr, ISoundManager, int, int, string)"/> already does this; call
    /// it again only after changing <see cref="Animations"/>.
    /// </summary>
    public void AddAnimationsTo(GenericTileMap map)
    {
        if (map == null)
        {
            throw new ArgumentNullException(nameof(map));
        }

        foreach (var animation in Animations)
        {
            try
            {
                map.SetTileAnimation(animation.Tile, animation.GetFrames(), animation.TicksPerFrame);
            }
            catch (ArgumentException exception)
            {
                throw new InvalidDataException($"The animation of tile {animation.Tile} does not fit the tile sheet: {exception.Message}", exception);
            }
        }
    }

    /// <summary>
    /// Applies the map's <see cref="TileOverhangs"/> to <paramref name="map"/>.
    /// </summary>
    public void AddOverhangsTo(GenericTileMap map)
    {
        if (map == null)
        {
            throw new ArgumentNullException(nameof(map));
        }

        foreach (var overhang in TileOverhangs)
        {
            try
            {
                map.SetTileOverhang(overhang.Key, overhang.Value);
            }
            catch (ArgumentException exception)
            {
                throw new InvalidDataException($"The overhang of tile {overhang.Key} does not fit the tile sheet: {exception.Message}", exception);
            }
            catch (InvalidOperationException exception)
            {
                throw new InvalidDataException($"The overhang of tile {overhang.Key} does not fit the tile sheet: {exception.Message}", exception);
            }
        }
    }

    /// <summary>
    /// Opens <see cref="TileSheet"/> and returns the map it draws. Call <c>Dispose</c> on the
    /// result when the game ends.
    /// </summary>
    /// <param name="mapPath">
    /// The path of the file this map was loaded from, so a relative <see cref="TileSheet"/> can
    /// be found.
    /// </param>
    public GenericTileMap CreateMap(IntPtr renderer, ISoundManager soundManager, int displayWidth, int displayHeight, string mapPath)
    {
        string sheetPath = ResolveSheetPath(mapPath);

        if (sheetPath.Length == 0)
        {
            throw new InvalidDataException($"{mapPath} has no tile sheet.");
        }

        if (!string.Equals(Path.GetExtension(sheetPath), ".png", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The tile sheet must be a .png file: " + sheetPath);
        }

        string sheet = sheetPath.Substring(0, sheetPath.Length - 4);

        GenericTileMap map = Projection == TileProjection.Isometric
            ? new IsometricTileMap(renderer, soundManager, displayWidth, displayHeight, sheet)
            : new GenericTileMap(renderer, soundManager, displayWidth, displayHeight, sheet);

        return Finish(map);
    }

    /// <summary>
    /// Like the map file overload, but with the tile sheet already unpacked, for example by a
    /// resource pack resource manager.
    /// </summary>
    public GenericTileMap CreateMap(IntPtr renderer, ISoundManager soundManager, int displayWidth, int displayHeight, ResourceInfo sheet)
    {
        if (sheet == null)
        {
            throw new ArgumentNullException(nameof(sheet));
        }

        GenericTileMap map = Projection == TileProjection.Isometric
            ? new IsometricTileMap(renderer, soundManager, displayWidth, displayHeight, sheet)
            : new GenericTileMap(renderer, soundManager, displayWidth, displayHeight, sheet);

        return Finish(map);
    }

    private GenericTileMap Finish(GenericTileMap map)
    {
        map.Initialize(MapWidth, MapHeight, TileWidth, TileHeight);

        AddLayersTo(map);
        AddAnimationsTo(map);
        AddOverhangsTo(map);

        return map;
    }
}
