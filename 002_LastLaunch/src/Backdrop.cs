namespace LastLaunch;

/// <summary>
/// Tile map backdrops — the images behind a room's tile and object layers (Room.Backdrop).
///
/// A backdrop is loaded as its own tile map and scrolls at a different rate to the room, following the
/// room's scroll at the spec's parallax factor.
/// </summary>
public sealed class Backdrop
{
    /// <summary>
    /// The map's full size in pixels (tile count times tile size), used to limit how far Draw
    /// scrolls.
    /// </summary>
    private readonly int _pixelWidth;
    private readonly int _pixelHeight;

    /// <summary>The backdrop's tile map.</summary>
    public ELVIRO.GenericTileMap Map { get; }

    /// <summary>Horizontal parallax factor — the fraction of the room's horizontal scroll this backdrop follows.</summary>
    public float FactorX { get; set; }

    /// <summary>Vertical parallax factor — the fraction of the room's vertical scroll this backdrop follows.</summary>
    public float FactorY { get; set; }

    private Backdrop(ELVIRO.GenericTileMap map, float factorX, float factorY, int pixelWidth, int pixelHeight)
    {
        Map = map;
        FactorX = factorX;
        FactorY = factorY;
        _pixelWidth = pixelWidth;
        _pixelHeight = pixelHeight;
    }

    /// <summary>
    /// Load a backdrop's tile map. Its parallax factors are the spec's "parallaxX" / "parallaxY"
    /// settings, 0 or more, with missing or bad values reading 0.5. Warns when a backdrop is too small to
    /// scroll at its factors to the room's far edge.
    /// </summary>
    public static Backdrop Load(string path, int roomWidth, int roomHeight)
    {
        ELVIRO.TileMapData data = ELVIRO.TileMapData.Parse(GameAssets.ReadText(path), path);
        Backdrop backdrop = new(data.CreateMap(LastLaunchGame.SdlRenderer, null, LastLaunchGame.PlayfieldWidth, LastLaunchGame.PlayfieldHeight, GameAssets.Resource(GameAssets.Resolve(path, data.TileSheet))),
                                ReadFactor(data, "parallaxX"), ReadFactor(data, "parallaxY"),
                                data.MapWidth * data.TileWidth, data.MapHeight * data.TileHeight);

        // The backdrop must cover the view (384 x 216) plus its factor's share of the room's scroll range.
        int needWidth = (int)Math.Ceiling(LastLaunchGame.PlayfieldWidth + Math.Max(0, roomWidth - LastLaunchGame.PlayfieldWidth) * backdrop.FactorX);
        int needHeight = (int)Math.Ceiling(LastLaunchGame.PlayfieldHeight + Math.Max(0, roomHeight - LastLaunchGame.PlayfieldHeight) * backdrop.FactorY);
        int mapWidth = data.MapWidth * data.TileWidth, mapHeight = data.MapHeight * data.TileHeight;
        // Only a warning. The backdrop still loads, and Place clamps its scroll at the edge.
        if (mapWidth < needWidth || mapHeight < needHeight)
            Console.WriteLine($"Backdrop {Path.GetFileName(path)} is {mapWidth} x {mapHeight} px; this room needs {needWidth} x {needHeight} px "
                              + $"at its parallax factors, so it will stop scrolling at its edge.");

        return backdrop;
    }

    /// <summary>Map one axis of the room's scroll onto the backdrop's scroll, leaving <paramref name="margin"/> px around the view.</summary>
    private static int Place(int scroll, int roomSize, int viewSize, float factor, int margin, int backdropSize, int min)
    {
        // Only the part of the scroll inside the room's range is scaled by the factor, so
        // scrolling past the room's ends moves the backdrop one to one.
        int roomScroll = Math.Clamp(scroll, 0, Math.Max(0, roomSize - viewSize));
        // Scroll 100 in a 1000 px room with a 384 px view and factor 0.5 gives 100 - 100 * 0.5 =
        // 50. A factor of 0 pins the backdrop, and a factor of 1 moves it with the room.
        int offset = (int)Math.Round(scroll - roomScroll * (1 - factor));
        int view = viewSize - (margin * 2);
        // The view, shrunk by the margin, is clamped between min and the backdrop's far edge, then
        // the margin is taken off. Up to margin px on each side of the view may therefore fall
        // outside the backdrop. With margin 8 and an 800 px backdrop, the result runs from min - 8
        // to 424.
        return Math.Clamp(offset + margin, min, Math.Max(min, backdropSize - view)) - margin;
    }

    private static float ReadFactor(ELVIRO.TileMapData data, string key)
    {
        // A missing setting reads as "0.5", so it parses just like an explicit value.
        string value = data.GetProperty(key, "0.5");
        // Invariant culture makes "0.5" parse the same under any locale. A negative value is
        // refused just like unparsable text.
        if (!float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float factor) || factor < 0)
        {
            Console.WriteLine($"Backdrop setting {key} = \"{value}\" is not a number of 0 or more; using 0.5.");
            factor = 0.5f;
        }
        return factor;
    }

    /// <summary>Advance the backdrop's animated tiles — called once per simulation step while it is loaded.</summary>
    public void Update() => Map.UpdateTileAnimations();

    /// <summary>Draw to fill the viewport. The room is scrolled first; the backdrop then follows at <see cref="FactorX"/>/<see cref="FactorY"/> of it.</summary>
    public void Draw(int scrollX, int scrollY, int roomWidth, int roomHeight, int marginX = 0, int marginY = 0)
    {
        int viewWidth = LastLaunchGame.PlayfieldWidth, viewHeight = LastLaunchGame.PlayfieldHeight;
        // Map.MinScrollX sets the lower bound for Place, and the backdrop's pixel size sets the
        // upper one.
        int x = Place(scrollX, roomWidth, viewWidth, FactorX, marginX, _pixelWidth, Map.MinScrollX);
        int y = Place(scrollY, roomHeight, viewHeight, FactorY, marginY, _pixelHeight, Map.MinScrollY);
        Map.SetLocation(x, y);
        Map.Render(LastLaunchGame.SdlRenderer, 0, 0);
    }
}
