using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using ELVIRO;
using SDL2;

namespace LastLaunch;

/// A level: its tile map, and everything the map's markers, layers and properties place in it.
/// A marker stands in a cell; its feet are the bottom centre of that cell.
public sealed class Room
{
  /// A ladder's top cell on the room's own layer: one way, so it can be stood on. No sheet has a tile this far in.
  private const int LadderTop = int.MaxValue;
  /// A shut door's cell on the room's own layer, a collision layer: solid.
  private const int DoorLeaf = 0;
  /// The shortest time a setting may give.
  private const float MinSeconds = 0.1f;

  public string Name { get; }
  /// The next level's asset, or null for the last level.
  public string? Next { get; }
  public string? QuakeSetting { get; }
  /// Ticks between evacuation warnings, or null for none.
  public Timing? EvacWarning { get; }
  public GenericTileMap Map { get; }
  /// <summary>
  /// Pixel size of the map, e.g. 40 tiles of 16 px give 640.
  /// </summary>
  public int PixelWidth => Map.MapWidth * Map.TileWidth;
  public int PixelHeight => Map.MapHeight * Map.TileHeight;
  public Point WrenStart { get; }
  public Point HollisStart { get; }
  public Rectangle? Exit { get; }
  public Lava Lava { get; }

  public List<ItemPickup> Items { get; } = [];
  public List<PowerCell> PowerCells { get; } = [];
  public List<Door> Doors { get; } = [];
  public List<Lift> Lifts { get; } = [];
  public List<Conveyor> Conveyors { get; } = [];
  public List<SavePoint> SavePoints { get; } = [];
  public List<Crawler> Crawlers { get; } = [];
  public List<Sentinel> Sentinels { get; } = [];
  public List<JunkPiece> Junk { get; } = [];
  public List<JunkChute> JunkChutes { get; } = [];
  public List<StoryMarker> Stories { get; } = [];
  public List<Terminal> Terminals { get; } = [];
  public List<ShockCircuit> ShockCircuits { get; } = [];
  public List<ShockBarrier> Shocks { get; } = [];
  public List<SparkSource> SparkSources { get; } = [];
  public List<EmberSource> EmberSources { get; } = [];
  public List<SmokeSource> SmokeSources { get; } = [];
  public List<SteamVent> SteamVents { get; } = [];

  /// <summary>
  /// Indexed [row, column]; true where any layer named "ladders" has a tile.
  /// </summary>
  private readonly bool[,] _ladders;
  /// Where each placed key pass was found, for one that burns.
  private readonly List<(string? Key, Point Feet)> _passHomes = [];
  private readonly Backdrop? _backdrop;
  private readonly FarImage? _far;
  private readonly float _farParallax;
  private readonly Random _random = new();

  /// Reads an embedded .tilemap.json level.
  public static Room Load(string path) => new(TileMapData.Parse(GameAssets.ReadText(path), path), path);

  private Room(TileMapData data, string path)
  {
    // Settings are checked before anything is built, so a bad marker setting is reported before
    // any part of the room exists.
    MarkerSettings.CheckAll(data, path);
    Name = data.Name;
    Map = data.CreateMap(LastLaunchGame.SdlRenderer, null, LastLaunchGame.PlayfieldWidth, LastLaunchGame.PlayfieldHeight, GameAssets.Resource(GameAssets.Resolve(path, data.TileSheet)));
    int tw = data.TileWidth, th = data.TileHeight;

    /// The room's own hidden layer, written by the doors and holding the ladder tops. Hidden, it still collides.
    BaseTileMap.LayerData own = GenericTileMap.CreateLayer(data.MapWidth, data.MapHeight, true, "room");
    // Filled with NODRAW so the layer starts empty. Its cells only count where a door writes
    // DoorLeaf or a ladder top is set below.
    GenericTileMap.FillMap(own.Map, BaseTileMap.NODRAW);
    own.Visible = false;
    Map.AddLayer(own);
    // The flag is keyed on the tile value, so every LadderTop cell on any layer acts as a one-way
    // floor.
    Map.SetTileFlags(LadderTop, TileFlags.OneWay);

    _ladders = Cells(data, "ladders");
    // Only the top cell of each ladder run gets LadderTop: a ladder in rows 5 to 9 of a column
    // marks row 5 alone, so the rungs below can be climbed through.
    for (int row = 0; row < data.MapHeight; row++)
      for (int column = 0; column < data.MapWidth; column++)
        if (_ladders[row, column] && (row == 0 || !_ladders[row - 1, column])) own.Map[row, column] = LadderTop;
    Lava = new Lava(Cells(data, "lava"), tw, th);

    /// The map's properties. Assets are named relative to the map, like its tile sheet.
    Next = Asset(data, path, "next");
    // A missing next level is only reported; the room still loads.
    if (Next != null && !GameAssets.Exists(Next)) Console.WriteLine($"{path}: the next level {Next} is not in this build.");
    QuakeSetting = data.GetProperty("quakes");
    string? evac = data.GetProperty("evacwarning");
    if (!string.IsNullOrWhiteSpace(evac))
    {
      // An unreadable setting leaves EvacWarning null, the same as leaving it out.
      if (MarkerSettings.TryParseSeconds(evac, MinSeconds, out Timing every)) EvacWarning = every;
      else Console.WriteLine($"{path}: evacwarning = \"{evac}\" is not a time (write 30 or a range like 20-40); no warnings.");
    }
    if (Asset(data, path, "backdrop") is string backdrop) _backdrop = Backdrop.Load(backdrop, PixelWidth, PixelHeight);
    if (Asset(data, path, "farimage") is string far) _far = FarImage.Get(far);
    // Invariant culture, so "0.5" reads the same in any locale. A missing or unreadable value
    // takes FarImage.DefaultParallax.
    _farParallax = float.TryParse(data.GetProperty("farparallax"), NumberStyles.Float, CultureInfo.InvariantCulture, out float parallax)
      ? parallax : FarImage.DefaultParallax;

    /// The markers. Ids are the level's file, the marker and its cell, so they hold across loads and levels.
    string level = Path.GetFileName(path.Replace('\\', '/')).Split('.')[0];
    Point? wren = null, hollis = null;
    var circuits = new Dictionary<string, ShockCircuit>(StringComparer.OrdinalIgnoreCase);
    var belts = new Dictionary<string, Conveyor>(StringComparer.OrdinalIgnoreCase);
    foreach (SpawnData m in data.Spawns)
    {
      Point feet = Feet(m);
      // The vertical middle of the marker's cell, half a tile above its feet.
      PointF middle = new(feet.X, feet.Y - th / 2f);
      // For example "mine:door:12,7". It is unique per type and cell, so it also names an unnamed
      // barrier's own circuit.
      string id = $"{level}:{m.Type}:{m.X},{m.Y}";
      switch (m.Type)
      {
        case "wren": wren = feet; break;
        case "hollis": hollis = feet; break;
        /// Three tiles wide and three tall, standing on the marker's floor.
        case "exit": Exit = new Rectangle((m.X - 1) * tw, (m.Y - 2) * th, 3 * tw, 3 * th); break;
        case "savepoint": SavePoints.Add(new SavePoint(feet, id)); break;
        case "story":
          string? text = MarkerSettings.Text(m, "text");
          if (text == null || !StoryText.Has(text))
          {
            Console.WriteLine($"{path}: the story marker at ({m.X}, {m.Y}) has text = \"{text}\", which is no story; ignored.");
            break;
          }
          Stories.Add(new StoryMarker(feet, tw, th, id, text, m.GetBool("repeat", false), m.GetBool("pause", true)));
          break;
        /// A door fills the gap from its marker up to the lintel.
        case "door":
        case "doorlocked":
          // Counts the open cells upward from the marker itself. A marker at row 10 with 3 open
          // rows gives a door over rows 8 to 10.
          int rows = Run(m.X, m.Y, 0, -1, Door.MaxTiles);
          // A count of 0 means the marker's own cell is solid.
          if (rows == 0) throw new InvalidDataException($"{path}: the {m.Type} marker at ({m.X}, {m.Y}) is in a wall.");
          Doors.Add(new Door(own.Map, DoorLeaf, m.X, m.Y - rows + 1, rows, tw, th, m.Type == "doorlocked")
            { Key = MarkerSettings.Text(m, "key"), Name = MarkerSettings.Text(m, "name"), Id = id });
          break;
        /// A lift runs from its marker to the nearest liftstop in its column; a stop is level with the marker's floor.
        case "lift":
        case "liftauto":
          // The nearest stop by cell distance, on either side. The stop may be above or below the
          // marker.
          SpawnData stop = Partner(data, m, "liftstop", true)
            ?? throw new InvalidDataException($"{path}: the {m.Type} marker at ({m.X}, {m.Y}) has no liftstop marker in its column.");
          var lift = new Lift(feet.X, feet.Y, Feet(stop).Y, m.Type == "liftauto", this, Time(m, "wait", path)) { Id = id };
          if (MarkerSettings.Text(m, "key") is string liftKey) lift.Lock(liftKey);
          Lifts.Add(lift);
          break;
        /// A belt lies on the floor from its marker to the nearest conveyorend in its row, and runs that way.
        case "conveyor":
          SpawnData end = Partner(data, m, "conveyorend", false)
            ?? throw new InvalidDataException($"{path}: the conveyor marker at ({m.X}, {m.Y}) has no conveyorend marker in its row.");
          // The belt spans the marker's column to the end's column. Which side the end lies on
          // sets its direction.
          var belt = new Conveyor(m.X, end.X, feet.Y, tw) { Id = id };
          Conveyors.Add(belt);
          if (MarkerSettings.Text(m, "name") is string beltName) belts[beltName] = belt;
          break;
        /// A barrier runs from its marker right (shock) or down (shockdown) to the first wall. Barriers of one
        /// name share a circuit; one with no name is a circuit of its own.
        case "shock":
        case "shockdown":
          bool down = m.Type == "shockdown";
          int span = down ? Run(m.X, m.Y, 0, 1, ShockBarrier.MaxSpanTiles) : Run(m.X, m.Y, 1, 0, ShockBarrier.MaxSpanTiles);
          // A down barrier starts at the top of the cell, on its centre column. A right barrier
          // starts at the cell's left edge, halfway up.
          PointF a = down ? new PointF(middle.X, m.Y * th) : new PointF(m.X * tw, middle.Y);
          PointF b = down ? new PointF(a.X, a.Y + span * th) : new PointF(a.X + span * tw, a.Y);
          SDL.SDL_Color? colour = null;
          string? colourName = MarkerSettings.Text(m, "colour") ?? MarkerSettings.Text(m, "color");
          if (ShockBarrier.TryParseColour(colourName, out SDL.SDL_Color parsed)) colour = parsed;
          else if (colourName != null) Console.WriteLine($"{path}: the {m.Type} marker at ({m.X}, {m.Y}) has colour = \"{colourName}\": not a colour name or #rrggbb; the usual colour.");
          var shock = new ShockBarrier(a, b, down, _random, Time(m, "on", path), Time(m, "off", path),
            MarkerSettings.SecondsOnce(m, "start", path), m.GetBool("always", false), colour) { Id = id, Name = MarkerSettings.Text(m, "name") };
          // The circuit lookup ignores case, so "Main" and "main" share one circuit.
          string circuitName = shock.Name ?? id;
          if (!circuits.TryGetValue(circuitName, out ShockCircuit? circuit))
          {
            circuits[circuitName] = circuit = new ShockCircuit(circuitName);
            ShockCircuits.Add(circuit);
          }
          circuit.Add(shock);
          Shocks.Add(shock);
          break;
        /// A vent blows out of the side of its cell that backs onto the wall: steam up from the floor, steamdown from the ceiling.
        case "steam":
        case "steamdown":
        case "steamleft":
        case "steamright":
          int dirX = m.Type == "steamleft" ? -1 : m.Type == "steamright" ? 1 : 0;
          int dirY = m.Type == "steam" ? -1 : m.Type == "steamdown" ? 1 : 0;
          // The origin moves half a tile against the blow direction, onto the wall side. For steam
          // (dirY -1) it sits at the bottom of the cell.
          SteamVents.Add(new SteamVent(new PointF(middle.X - dirX * tw / 2f, middle.Y - dirY * th / 2f), dirX, dirY, _random,
            MarkerSettings.SecondsOnce(m, "burst", path), Time(m, "rest", path), MarkerSettings.SecondsOnce(m, "start", path)));
          break;
        case "sparks": SparkSources.Add(new SparkSource(middle, _random, Time(m, "every", path), MarkerSettings.SecondsOnce(m, "start", path))); break;
        case "embers": EmberSources.Add(new EmberSource(feet, tw, _random)); break;
        case "smoke": SmokeSources.Add(new SmokeSource(feet, tw, _random)); break;
        /// The mouth at the top of its cell, the pipe up to the ceiling above it.
        case "junkchute":
          // The limit m.Y + 1 lets the run reach row 0. The next argument is the pixel top of the
          // highest open cell, e.g. marker row 12 with 5 open rows gives 8 * th.
          int pipe = Run(m.X, m.Y, 0, -1, m.Y + 1);
          JunkChutes.Add(new JunkChute(new Point(feet.X, m.Y * th), (m.Y - pipe + 1) * th, _random,
            Time(m, "every", path), MarkerSettings.SecondsOnce(m, "start", path)));
          break;
        case "crawler": Crawlers.Add(new Crawler(feet, _random.Next(2) == 0 ? -1 : 1, _random) { Id = id }); break;
        case "guard": Sentinels.Add(new Sentinel(SentinelKind.Guard, feet, _random) { Id = id }); break;
        case "hunter": Sentinels.Add(new Sentinel(SentinelKind.Hunter, feet, _random) { Id = id }); break;
        case "drone": Sentinels.Add(new Sentinel(SentinelKind.Drone, feet, _random) { Id = id }); break;
        case "powercell": PowerCells.Add(new PowerCell(feet) { Id = id }); break;
        case "arcpistol": Items.Add(new ItemPickup(ItemKind.ArcPistol, feet, false)); break;
        case "medpatch": Items.Add(new ItemPickup(ItemKind.MedPatch, feet, false)); break;
        case "keypass":
          string? key = MarkerSettings.Text(m, "key");
          Items.Add(new ItemPickup(ItemKind.KeyPass, feet, false, key));
          // The key is kept even when null, so KeyPassHome(null) finds a pass placed with no key.
          _passHomes.Add((key, feet));
          break;
        /// Read with their door, lift, belt or machine.
        case "doorpanel":
        case "liftstop":
        case "conveyorend":
        case "terminal":
          break;
        default:
          Console.WriteLine($"{path}: the {m.Type} marker at ({m.X}, {m.Y}) is not one the game knows; ignored.");
          break;
      }
    }

    // Both markers are required. If there are several, the last one read wins.
    WrenStart = wren ?? throw new InvalidDataException($"{path} has no wren marker, where Wren starts.");
    HollisStart = hollis ?? throw new InvalidDataException($"{path} has no hollis marker, where HOL-15 starts.");

    /// A panel works the door it names, or the nearest door.
    foreach (SpawnData m in data.GetSpawnData("doorpanel"))
    {
      Point feet = Feet(m);
      string? name = MarkerSettings.Text(m, "door");
      Door? door = name != null
        ? Doors.Find(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
        : Doors.MinBy(d => Math.Abs(d.Center.X - feet.X) + Math.Abs(d.Center.Y - feet.Y));
      if (door == null)
      {
        Console.WriteLine($"{path}: the doorpanel marker at ({m.X}, {m.Y}) has no door {name}; ignored.");
        continue;
      }
      door.AddPanel(feet);
      // A panel's key replaces any key set on its door's own marker.
      if (MarkerSettings.Text(m, "key") is string key) door.Key = key;
    }
    foreach (Door door in Doors)
      if (!door.HasPanels) Console.WriteLine($"{path}: the door {door.Id} has no doorpanel marker, so it can't be opened.");

    /// A terminal works the circuit its shock setting names, or the belt its conveyor setting names.
    foreach (SpawnData m in data.GetSpawnData("terminal"))
    {
      var terminal = new Terminal(Feet(m)) { PowerOffTicks = MarkerSettings.SecondsOnce(m, "time", path) };
      // A shock setting takes precedence over a conveyor setting. The terminal is added even when
      // it works nothing.
      if (MarkerSettings.Text(m, "shock") is string circuit) terminal.Machine = circuits.GetValueOrDefault(circuit);
      else if (MarkerSettings.Text(m, "conveyor") is string belt) terminal.Machine = belts.GetValueOrDefault(belt);
      if (terminal.Machine == null) Console.WriteLine($"{path}: the terminal marker at ({m.X}, {m.Y}) names no shock circuit or conveyor of this level; it works nothing.");
      Terminals.Add(terminal);
    }
  }

  /// The bottom centre of a marker's cell.
  private Point Feet(SpawnData m) => new(m.X * Map.TileWidth + Map.TileWidth / 2, (m.Y + 1) * Map.TileHeight);

  /// How many open cells run from (column, row) on, a step of (dx, dy) at a time, up to `most`.
  private int Run(int column, int row, int dx, int dy, int most)
  {
    int cells = 0;
    for (int c = column, r = row; cells < most && c >= 0 && r >= 0 && c < Map.MapWidth && r < Map.MapHeight && !Map.IsSolidAtTile(c, r); c += dx, r += dy)
      cells++;
    return cells;
  }

  /// The nearest marker of a type in the same column (or row) as m.
  private static SpawnData? Partner(TileMapData data, SpawnData m, string type, bool sameColumn)
  {
    SpawnData? best = null;
    foreach (SpawnData other in data.GetSpawnData(type))
      if ((sameColumn ? other.X == m.X : other.Y == m.Y) && (best == null || Distance(other) < Distance(best))) best = other;
    return best;

    int Distance(SpawnData s) => Math.Abs(s.X - m.X) + Math.Abs(s.Y - m.Y);
  }

  /// A marker's time setting, or null for the object's own default when left out or unreadable: Seconds then
  /// hands back its fallback, default(Timing), whose 0 ticks no real time has.
  private static Timing? Time(SpawnData m, string key, string path) =>
    MarkerSettings.Seconds(m, key, default, path, MinSeconds) is { Max: > 0 } time ? time : null;

  /// A map property naming an asset, relative to the map; null when blank.
  private static string? Asset(TileMapData data, string path, string key) =>
    data.GetProperty(key) is string name && !string.IsNullOrWhiteSpace(name) ? GameAssets.Resolve(path, name.Trim()) : null;

  /// The drawn cells of the named layer, [row, column]; none when the map has no such layer.
  private static bool[,] Cells(TileMapData data, string layer)
  {
    var cells = new bool[data.MapHeight, data.MapWidth];
    foreach (TileMapLayerData l in data.Layers)
    {
      if (!string.Equals(l.Name, layer, StringComparison.OrdinalIgnoreCase)) continue;
      int[,] tiles = l.ToArray(data.MapWidth, data.MapHeight);
      for (int row = 0; row < data.MapHeight; row++)
        for (int column = 0; column < data.MapWidth; column++)
          cells[row, column] |= tiles[row, column] != BaseTileMap.NODRAW;
    }
    return cells;
  }

  public void Update()
  {
    Map.UpdateTileAnimations();
    _backdrop?.Update();
  }

  /// The far image and the backdrop behind, then the map's visible layers.
  public void Draw(int scrollX, int scrollY, int marginX, int marginY)
  {
    _far?.Draw(scrollX, scrollY, PixelWidth, PixelHeight, _farParallax, marginX, marginY);
    _backdrop?.Draw(scrollX, scrollY, PixelWidth, PixelHeight, marginX, marginY);
    // The map is drawn last, over the far image and backdrop. Its location must be set before
    // Render.
    Map.SetLocation(scrollX, scrollY);
    Map.Render(LastLaunchGame.SdlRenderer, 0, 0);
  }

  /// Everything the room draws among the characters.
  public void CollectDrawables(List<IWorldDrawable> list)
  {
    // The list is reused and cleared on every call. The order added is the order handed on,
    // starting with Lava.
    list.Clear();
    list.Add(Lava);
    list.AddRange(Conveyors);
    list.AddRange(Doors);
    list.AddRange(Lifts);
    list.AddRange(Terminals);
    list.AddRange(SavePoints);
    list.AddRange(Shocks);
    list.AddRange(JunkChutes);
    list.AddRange(Junk);
    list.AddRange(Items);
    list.AddRange(PowerCells);
    list.AddRange(Crawlers);
    list.AddRange(Sentinels);
  }

  /// <summary>
  /// Floor rather than a cast, so -0.5 maps to pixel -1 instead of 0.
  /// </summary>
  public bool IsSolidPoint(float x, float y) => Map.IsSolidAt((int)Math.Floor(x), (int)Math.Floor(y));

  /// Something to stand on right under the box: a solid cell, the top of a one-way cell (a ladder's top), or a lift.
  public bool IsGround(Rectangle box)
  {
    // A one-pixel strip just below the box.
    Rectangle under = new(box.X, box.Bottom, box.Width, 1);
    if (Map.IsSolid(under)) return true;
    // One-way cells count only when the box's bottom lies exactly on a tile edge. With 16 px
    // tiles, a bottom at 160 stands on the cell while 163 is already inside it.
    if (box.Bottom % Map.TileHeight == 0 && Map.HasTileFlags(under, TileFlags.OneWay)) return true;
    foreach (Lift lift in Lifts)
      if (lift.Surface.IntersectsWith(under)) return true;
    return false;
  }

  /// <summary>
  /// Cells outside the map are never ladders.
  /// </summary>
  public bool IsLadder(int column, int row) =>
    row >= 0 && column >= 0 && row < _ladders.GetLength(0) && column < _ladders.GetLength(1) && _ladders[row, column];

  /// <summary>
  /// With 16 px tiles, column 4 gives 72.
  /// </summary>
  public int LadderCenterX(int column, int row) => column * Map.TileWidth + Map.TileWidth / 2;

  /// The belt's speed under the box, 0 off a belt.
  public float BeltSpeedUnder(Rectangle box)
  {
    foreach (Conveyor belt in Conveyors)
      if (belt.VelocityUnder(box) is float speed && speed != 0f) return speed;
    return 0f;
  }

  /// Whether a fall at x from fromY to toY reaches a floor - the top of a solid or one-way cell, or of a lift -
  /// and the first one it reaches.
  public bool FloorBetween(float x, float fromY, float toY, out int floorY)
  {
    int th = Map.TileHeight, column = (int)Math.Floor(x / Map.TileWidth);
    // int.MaxValue stands for no floor found.
    floorY = int.MaxValue;
    // Starts at the first tile edge at or below fromY and stops past toY. With 16 px tiles, fromY
    // 33 starts at row 3 (y 48).
    for (int row = (int)Math.Ceiling(fromY / th); row * th <= toY; row++)
      if ((Map.GetFlagsAtTile(column, row) & (TileFlags.Solid | TileFlags.OneWay)) != 0)
      {
        floorY = row * th;
        break;
      }
    foreach (Lift lift in Lifts)
      if (x >= lift.Left && x < lift.Left + Lift.Width && lift.TopPixel >= fromY && lift.TopPixel <= toY)
        floorY = Math.Min(floorY, lift.TopPixel);
    return floorY != int.MaxValue;
  }

  /// Whether a move down over [x, x + width) crosses a lift's top, and the highest one crossed.
  public bool LandOnLift(int x, int width, int bottomBefore, int bottomAfter, out int top)
  {
    top = int.MaxValue;
    foreach (Lift lift in Lifts)
      if (x < lift.Left + Lift.Width && x + width > lift.Left && bottomBefore <= lift.TopPixel && bottomAfter >= lift.TopPixel)
        top = Math.Min(top, lift.TopPixel);
    return top != int.MaxValue;
  }

  /// Where the level's key pass with this key lies, for one burned in the lava.
  public PointF? KeyPassHome(string? key)
  {
    // The first match wins. Keys are compared ignoring case.
    foreach (var (passKey, feet) in _passHomes)
      if (string.Equals(passKey, key, StringComparison.OrdinalIgnoreCase)) return feet;
    return null;
  }
}
