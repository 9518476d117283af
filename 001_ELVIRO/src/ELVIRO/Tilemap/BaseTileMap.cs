using SDL2;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using ELVIRO.Interfaces;

namespace ELVIRO
{
    /// <summary>
    /// The tile-map engine: loads a `.map` + sprite sheet, scrolls the camera, collides tile layers
    /// against world rectangles, animates tiles and runs parallax backgrounds.
    /// </summary>
    public class BaseTileMap : ITileMap
    {
        /// <summary>One named grid of tile indices. The map's layers are drawn bottom to top, and
        /// every layer contributes to the <see cref="TileFlags"/> of a cell.</summary>
        public class LayerData
        {
            /// <summary>
            /// Indexed [row, column], i.e. [y, x]: GetLength(0) is the height and GetLength(1) the
            /// width, as GetFrameFromMap and SetTile read it.
            /// </summary>
            public int[,] Map { get; set; }
            public bool Collides { get; set; }
            /// <summary>The name the map file gave this layer, or <c>null</c> if none was given.</summary>
            public string Name { get; set; }
            /// <summary>How much of the camera's X position this layer scrolls by. 1.0 is normal;
            /// under 1 it moves slower than the world (far away); over 1 it moves faster.</summary>
            public float ScrollFactorX { get; set; } = 1.0f;
            /// <summary>How much of the camera's Y position this layer scrolls by
            /// (<see cref="ScrollFactorX"/> is the X equivalent).</summary>
            public float ScrollFactorY { get; set; } = 1.0f;
            /// <summary>False hides the layer without touching its map; a hidden layer still
            /// answers tile and collision queries.</summary>
            public bool Visible { get; set; } = true;
        }

        /// <summary>
        /// The value a tile cell holds for "nothing here" - such a cell draws nothing and has no
        /// tile flags. (Cells beyond the map edge count as NODRAW too.)
        /// </summary>
        public const int NODRAW = -1;

        // The width and height indicate how many tiles we need to render.
        protected int? _mapSizeX;
        protected int? _mapSizeY;

        // A few variables that we will need
        protected int _currentLayer = 0;
        protected int _targetX = 0;
        protected int _targetY = 0;
        /// <summary>
        /// Divisor for auto-centre catch-up: each frame moves 1/8 of the remaining distance (see
        /// CatchUpStep).
        /// </summary>
        private readonly int _catchupSpeed = 8;

        // The renderer for SDL
        protected readonly IntPtr _renderer;
        protected readonly ISoundManager _soundManager;

        // The base file name of the map definition and its sprite sheet
        protected readonly string _baseName = string.Empty;

        /// <summary>
        /// How many tiles wide the map is
        /// </summary>
        public int MapWidth { get; protected set; }
        /// <summary>
        /// How many tiles high the tilemap is
        /// </summary>
        public int MapHeight { get; protected set; }

        /// <summary>
        /// How large the tiles are
        /// </summary>
        public int TileWidth { get; protected set; }
        /// <summary>
        /// How large the tiles are
        /// </summary>
        public int TileHeight { get; protected set; }

        /// <summary>
        /// How many pixels wide the display is
        /// </summary>
        public int DisplayWidth { get; }
        /// <summary>
        /// How many pixels high the display is
        /// </summary>
        public int DisplayHeight { get; }

        /// <summary>
        /// How far horizontally the map has been shifted
        /// </summary>
        public int MapXOffset { get; protected set; } = 0;
        /// <summary>
        /// How far vertically the map has been shifted
        /// </summary>
        public int MapYOffset { get; protected set; } = 0;

        /// <summary>
        /// Gets the current layer
        /// </summary>
        protected LayerData CurrentLayer => _layerData.ElementAt(_currentLayer);

        /// <summary>
        /// Gets the current MapLayer's map
        /// </summary>
        /// <value>The current map as a 2D array.</value>
        protected int[,] Map => CurrentLayer.Map;

        /// <summary>
        /// Whether the current layer has collision
        /// </summary>
        protected bool LayerCollides => CurrentLayer.Collides;

        /// <summary>
        /// Render scale multiplier (tile size is the same). Default 2.0.
        /// </summary>
        public float Scale { get; private set; } = 2f;

        public bool AutoCenter { get; protected set; } = false;

        /// <summary>
        /// All the map objects on the current map; visible ones are updated by MapLogic, and those on
        /// screen are drawn in front of the map on every Render.
        /// </summary>
        protected readonly List<BaseTileMapObject> _mapObjects = new();

        // The map layers, and the tiles assigned to the sprite sheet
        protected List<LayerData> _layerData = new List<LayerData>();
        protected BaseTileMapInfo _tileMapInfo;
        protected SpriteSheet _spriteSheet;

        /// <summary>Gameplay behaviour registered per tile index; unregistered tiles answer
        /// <see cref="TileFlags.None"/> (or <see cref="TileFlags.Solid"/> for collision layers).</summary>
        private readonly Dictionary<int, TileFlags> _tileFlags = new Dictionary<int, TileFlags>();

        /// <summary>Per-tile animations: when a tile has one, <see cref="GetDrawnTile"/> answers its
        /// current frame instead of the stored index.</summary>
        private readonly Dictionary<int, TileAnimation> _tileAnimations = new Dictionary<int, TileAnimation>();
        private int _animationTick = 0;

        /// <summary>The furthest a tile's art extends above its cell, over every tile that has been
        /// given taller art - see <see cref="SetTileOverhang"/>. 0 until the first tile is widened.</summary>
        private int _maxOverhangExtra = 0;

        /// <summary>Background layers (parallax et al.), drawn bottom to top before the tile layers.</summary>
        private readonly List<ParallaxLayer> _backgrounds = new List<ParallaxLayer>();

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseTileMap"/> class.
        /// </summary>
        public BaseTileMap(nint renderer, ISoundManager soundManager, int displayWidth, int displayHeight, string baseName)
        {
            _renderer = renderer;
            _soundManager = soundManager;
            _baseName = baseName;
            DisplayWidth = displayWidth;
            DisplayHeight = displayHeight;
        }

        public virtual void Initialize()
        {
            // Load the map definition: sizes, layers and the tiles of each layer.
            _tileMapInfo = BaseTileMapInfo.Load(_baseName + ".map");
            MapWidth = _tileMapInfo.MapWidth;
            MapHeight = _tileMapInfo.MapHeight;
            TileWidth = _tileMapInfo.TileWidth;
            TileHeight = _tileMapInfo.TileHeight;

            // A fresh list and layer index, so a second Initialize drops the old layers and
            // ActiveLayer cannot point past the new layer count.
            _layerData = new List<LayerData>();
            _currentLayer = 0;
            for (int i = 0; i < _tileMapInfo.Layers.Count; i++)
            {
                var layer = _tileMapInfo.Layers[i];
                if (layer == null || layer.Layout == null)
                {
                    throw new System.IO.InvalidDataException($"Layer #{i} in '{_baseName}.map' has no Layout.");
                }
                LayerData tlo = new LayerData
                {
                    Map = layer.Layout.Values,
                    Collides = layer.Collides,
                    Name = layer.Name
                };
                _layerData.Add(tlo);
            }

            // Flatten every layer's art into the one running set the sprite sheet is cut from.
            List<BaseTile> tiles = _tileMapInfo.Layers.Where(l => l.Tiles != null).SelectMany(l => l.Tiles).GroupBy(t => t.Index).Select(g => g.First()).ToList();

            _spriteSheet = new SpriteSheet(_renderer, _baseName + ".png", tiles);
        }

        /// <summary>
        /// Adds a map object; it will be updated each MapLogic and rendered on every Render (in front of the map).
        /// </summary>
        public void AddMapObject(BaseTileMapObject mapObject)
        {
            _mapObjects.Add(mapObject);
        }

        /// <summary>
        /// Removes a map object from the map.
        /// </summary>
        public bool RemoveMapObject(BaseTileMapObject mapObject)
        {
            return _mapObjects.Remove(mapObject);
        }

        /// <summary>
        /// Removes every map object.
        /// </summary>
        public void ClearMapObjects()
        {
            _mapObjects.Clear();
        }

        /// <summary>
        /// Immediately translates the map horizontally (positive = scroll right).
        /// </summary>
        public void MoveX(int offset)
        {
            MapXOffset += offset;
        }

        /// <summary>
        /// Immediately translates the map vertically (positive = scroll down).
        /// </summary>
        public void MoveY(int offset)
        {
            MapYOffset += offset;
        }

        /// <summary>
        /// Immediately sets the map offset.
        /// </summary>
        public void SetLocation(int x, int y)
        {
            MapXOffset = x;
            MapYOffset = y;
        }

        /// <summary>
        /// The smallest scroll offset X. 0 for the base map.
        /// </summary>
        public virtual int MinScrollX => 0;

        /// <summary>See <see cref="MinScrollX"/>.</summary>
        public virtual int MinScrollY => 0;

        /// <summary>
        /// The largest scroll offset X - where the right edge of the world is at the display's
        /// right edge.
        /// </summary>
        public virtual int MaxScrollX => Math.Max(MinScrollX, (MapWidth * TileWidth) - DisplayWidth);

        /// <summary>The largest scroll offset Y - bottom edge of the world at the display's bottom edge.</summary>
        public virtual int MaxScrollY => Math.Max(MinScrollY, (MapHeight * TileHeight) - DisplayHeight);

        /// <summary>
        /// Clamps the map offset to the world bounds (<see cref="MinScrollX"/>..<see cref="MaxScrollX"/>
        /// and the Y equivalents) so nothing outside the map is revealed. Auto-centering doesn't
        /// call this; <see cref="CenterOnWorldPoint"/> does unless told not to.
        /// </summary>
        public void ClampToMap()
        {
            // Min then Max is a valid clamp only because MaxScrollX is never below MinScrollX.
            MapXOffset = Math.Max(MinScrollX, Math.Min(MapXOffset, MaxScrollX));
            MapYOffset = Math.Max(MinScrollY, Math.Min(MapYOffset, MaxScrollY));
        }

        /// <summary>
        /// Positions the map offset directly so a world point lands at the display centre, in one
        /// move (no ease-in), then optionally clamps so the view never shows past the world edges;
        /// the auto-center target is set to the new offset too.
        /// </summary>
        public void CenterOnWorldPoint(int worldX, int worldY, bool clamp = true)
        {
            // Integer halving: an odd display width of 321 centres on pixel 160.
            MapXOffset = worldX - (DisplayWidth / 2);
            MapYOffset = worldY - (DisplayHeight / 2);
            if (clamp)
            {
                ClampToMap();
            }
            // Syncs the auto-centre target, otherwise the next RenderInternal would ease the
            // camera back toward the old target.
            _targetX = MapXOffset;
            _targetY = MapYOffset;
        }

        /// <summary>
        /// The tile under a screen pixel from the visible map.
        /// </summary>
        public int GetTileAt(int screenX, int screenY)
        {
            // Unlike the other queries this answers NODRAW instead of throwing before Initialize,
            // and LayerMapOrNull also turns a missing layer into NODRAW.
            if (TileWidth <= 0 || TileHeight <= 0)
            {
                return NODRAW;
            }
            Point tile = ScreenToTile(screenX, screenY);
            return GetFrameFromMap(LayerMapOrNull(_currentLayer), tile.X, tile.Y);
        }

        /// <summary>
        /// The tile under a screen pixel from 'layer'.
        /// </summary>
        public int GetTileAt(int screenX, int screenY, int layer)
        {
            // Called only for its range check; an invalid layer throws instead of answering
            // NODRAW.
            LayerAt(layer); // a wrong layer should not look like an empty map
            Point tile = ScreenToTile(screenX, screenY);
            return GetTile(layer, tile.X, tile.Y);
        }

        /// <summary>
        /// The tile index at a map cell; <see cref="NODRAW"/> when the cell is empty or outside the
        /// map. <c>layer</c> must be 0..<see cref="LayerCount"/>-1.
        /// </summary>
        public int GetTile(int layer, int tileX, int tileY)
        {
            return GetFrameFromMap(LayerAt(layer).Map, tileX, tileY);
        }

        /// <summary>
        /// How many map layers the loaded map has (0 before <see cref="Initialize"/> is called).
        /// </summary>
        public int LayerCount => _layerData.Count;

        /// <summary>
        /// The layer the single-layer convenience APIs (<see cref="GetTileAt(int,int)"/>,
        /// <see cref="SetTileAt"/>) operate on - 0 by default.
        /// </summary>
        public int ActiveLayer
        {
            get => _currentLayer;
            set
            {
                if (value < 0 || value >= _layerData.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), value,
                        $"The map has {_layerData.Count} layer(s); ActiveLayer must be 0..{_layerData.Count - 1}.");
                }
                _currentLayer = value;
            }
        }

        /// <summary>
        /// Makes the layer with that name the <see cref="ActiveLayer"/>; 'name' must match
        /// (case-insensitively) one of the names the map file gave its layers. An unnamed layer is
        /// reached by index via <see cref="ActiveLayer"/>.
        /// </summary>
        public void SetActiveLayer(string name)
        {
            int layer = FindLayer(name);
            if (layer < 0)
            {
                throw new ArgumentException($"The map has no layer named '{name}'.", nameof(name));
            }
            _currentLayer = layer;
        }

        /// <summary>
        /// The index of the layer with that name, or -1 if there is none ('name' matches
        /// case-insensitively).
        /// </summary>
        public int FindLayer(string name)
        {
            if (name == null)
            {
                return -1;
            }
            for (int i = 0; i < _layerData.Count; i++)
            {
                if (string.Equals(_layerData[i].Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// A layer's name, or <c>null</c> if the map file gave it none. <c>layer</c> must be
        /// 0..<see cref="LayerCount"/>-1.
        /// </summary>
        public string GetLayerName(int layer)
        {
            return LayerAt(layer).Name;
        }

        /// <summary>
        /// Whether drawn cells on that layer without registered tile flags count as solid.
        /// <c>layer</c> must be 0..<see cref="LayerCount"/>-1.
        /// </summary>
        public bool GetLayerCollides(int layer)
        {
            return LayerAt(layer).Collides;
        }

        /// <summary>
        /// Sets a layer's collision flag at runtime: <c>true</c> makes its drawn cells without
        /// registered flags solid; <c>false</c> makes the layer decorative. All collision queries
        /// read the flag per call, so the change is immediate (<see cref="Initialize"/> sets it from
        /// the map definition).
        /// </summary>
        public void SetLayerCollides(int layer, bool collides)
        {
            LayerAt(layer).Collides = collides;
        }

        /// <summary>
        /// Sets one map cell: <paramref name="tile" /> is a tile index (0..n) or NODRAW; returns
        /// false, with nothing changed, when the cell is outside the map. <c>layer</c> must be
        /// 0..<see cref="LayerCount"/>-1.
        /// </summary>
        public bool SetTile(int layer, int tileX, int tileY, int tile)
        {
            int[,] map = LayerAt(layer).Map;
            // Argument checks run before the bounds check, so a bad tile index throws even for a
            // cell outside the map.
            if (tile < NODRAW)
            {
                throw new ArgumentException($"A tile index is 0 or more, or NODRAW (-1) for an empty cell; got {tile}.", nameof(tile));
            }
            // HasTile is only consulted once a sprite sheet exists; before Initialize any index of
            // 0 or more is accepted.
            if (tile != NODRAW && _spriteSheet != null && !_spriteSheet.HasTile(tile))
            {
                throw new ArgumentException($"The sprite sheet has no tile with index {tile}.", nameof(tile));
            }
            if (map == null || tileX < 0 || tileX >= map.GetLength(1) || tileY < 0 || tileY >= map.GetLength(0))
            {
                return false;
            }
            map[tileY, tileX] = tile;
            return true;
        }

        /// <summary>
        /// Sets the map cell under a screen pixel on the active layer, using
        /// <see cref="GetTileAt(int, int)"/>'s coordinate mapping - the same rules as
        /// <see cref="SetTile(int, int, int, int)"/>: false, with nothing changed, when
        /// the cell is outside the map.
        /// </summary>
        public bool SetTileAt(int screenX, int screenY, int tile)
        {
            // ScreenToTile divides by the tile size, so this must precede it to avoid a
            // DivideByZeroException.
            EnsureTileSize();
            Point tilePoint = ScreenToTile(screenX, screenY);
            if (_currentLayer >= _layerData.Count)
            {
                // Empty layer list (before the first layer is loaded).
                throw new InvalidOperationException("The tile map has no layers yet.");
            }
            return SetTile(_currentLayer, tilePoint.X, tilePoint.Y, tile);
        }

        private LayerData LayerAt(int layer)
        {
            if (layer < 0 || layer >= _layerData.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(layer), layer, $"The map has {_layerData.Count} layer(s); the layer index must be 0..{_layerData.Count - 1}.");
            }
            return _layerData[layer];
        }

        private int[,] LayerMapOrNull(int layer)
        {
            return layer >= 0 && layer < _layerData.Count ? _layerData[layer].Map : null;
        }

        /// <summary>
        /// The tile a map cell draws this frame: the animation's current frame for a tile registered
        /// with <see cref="SetTileAnimation"/>, the stored index otherwise.
        /// </summary>
        public int GetDrawnTile(int tile)
        {
            // The Count check skips the dictionary lookup when no animations exist; NODRAW is
            // never animated.
            if (tile == NODRAW || _tileAnimations.Count == 0 || !_tileAnimations.TryGetValue(tile, out TileAnimation animation))
            {
                return tile;
            }
            // _animationTick is never negative, so the index stays in range. Example: tick 7, 3
            // ticks per frame, 4 frames: 7/3 = 2, 2 % 4 = 2, so Frames[2].
            return animation.Frames[(_animationTick / animation.TicksPerFrame) % animation.Frames.Length];
        }

        /// <summary>
        /// Outside-the-map behaviour for collision queries. <c>true</c> treats the area outside the
        /// map like a solid boundary - entities stop at the map edge and nothing falls off;
        /// <c>false</c> (the default) treats it as empty space.
        /// </summary>
        public bool OutsideIsSolid { get; set; }

        /// <summary>
        /// Whether the combined flags of a map cell (see <see cref="GetFlagsAtTile"/>) include
        /// <see cref="TileFlags.Solid"/>. A cell outside the map (negative or past Width/Height) is
        /// solid exactly when OutsideIsSolid is true.
        /// </summary>
        public bool IsSolidAtTile(int tileX, int tileY)
        {
            EnsureTileSize();
            return (FlagsAtTile(tileX, tileY) & TileFlags.Solid) != 0;
        }

        /// <summary>
        /// The tile flags of a map cell, combined over every layer: a drawn tile with registered
        /// flags adds those flags, any other drawn tile on a collision layer adds Solid, empty cells
        /// add nothing. Cells outside the map answer Solid when OutsideIsSolid is set, None otherwise.
        /// </summary>
        public TileFlags GetFlagsAtTile(int tileX, int tileY)
        {
            EnsureTileSize();
            return FlagsAtTile(tileX, tileY);
        }

        private TileFlags FlagsAtTile(int tileX, int tileY)
        {
            // Bounds come from MapWidth/MapHeight, not each layer's array; a layer smaller than
            // the map answers NODRAW past its own edge via GetFrameFromMap.
            if (tileX < 0 || tileX >= MapWidth || tileY < 0 || tileY >= MapHeight)
            {
                // Outside the map: a solid boundary when OutsideIsSolid, empty space otherwise.
                return OutsideIsSolid ? TileFlags.Solid : TileFlags.None;
            }
            // Every layer contributes: registered flags of a drawn tile, or plain Solid for an
            // unregistered drawn tile on a collision layer.
            TileFlags result = TileFlags.None;
            foreach (LayerData layer in _layerData)
            {
                int tile = GetFrameFromMap(layer.Map, tileX, tileY);
                if (tile != NODRAW)
                {
                    // A registered entry wins over the collision default even when it is None, so
                    // registering None makes a tile passable on a collision layer.
                    if (_tileFlags.TryGetValue(tile, out TileFlags flags))
                    {
                        result |= flags;
                    }
                    else if (layer.Collides)
                    {
                        result |= TileFlags.Solid;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The tile cell containing a world pixel. The division floors towards negative
        /// infinity, so negative world coordinates do not alias onto the tile at zero.
        /// </summary>
        protected virtual Point WorldToTile(int worldX, int worldY)
        {
            int tileX = FloorDiv(worldX, TileWidth);
            int tileY = FloorDiv(worldY, TileHeight);
            return new Point(tileX, tileY);
        }

        /// <summary>
        /// Whether the tile cell containing a world pixel is solid (see IsSolidAtTile; a world
        /// point outside the map obeys OutsideIsSolid).
        /// </summary>
        public bool IsSolidAt(int worldX, int worldY)
        {
            EnsureTileSize();
            Point tile = WorldToTile(worldX, worldY);
            return IsSolidAtTile(tile.X, tile.Y);
        }

        /// <summary>
        /// Whether any solid tile overlaps the world rectangle. Edges that land exactly on a tile
        /// border do not count as overlapping it, so an entity resting flush against tiles is not
        /// solid by contact alone. Cells outside the map count as solid (or empty, depending on
        /// OutsideIsSolid).
        /// </summary>
        public bool IsSolid(Rectangle worldRect)
        {
            if (!TileRange(worldRect, out int left, out int top, out int right, out int bottom))
            {
                return false;
            }
            // Any part of the rectangle past the map edge answers solid at once, before the in-map
            // cells are checked.
            if (OutsideIsSolid && (left < 0 || top < 0 || right >= MapWidth || bottom >= MapHeight))
            {
                return true;
            }
            for (int mapY = Math.Max(top, 0); mapY <= Math.Min(bottom, MapHeight - 1); mapY++)
            {
              for (int mapX = Math.Max(left, 0); mapX <= Math.Min(right, MapWidth - 1); mapX++)
              {
                  if (IsSolidAtTile(mapX, mapY))
                  {
                      return true;
                  }
              }
            }
            return false;
        }

        /// <summary>
        /// The cells whose flags include <see cref="TileFlags.Solid"/> overlapping the world
        /// rectangle.
        /// </summary>
        public List<Point> GetSolidTiles(Rectangle worldRect)
        {
            return GetTilesWithFlags(worldRect, TileFlags.Solid);
        }

        /// <summary>
        /// The cells whose flags share any bit with 'flags' overlapping the world rectangle,
        /// in map layout order (top to bottom, left to right) - the query behind gameplay tiles beyond
        /// collision (water, ice, hazards: a level registers the tile's flags and asks for the cells it
        /// touches). Cells outside the map are included only when flags asks about Solid
        /// and OutsideIsSolid is set, like IsSolidAtTile.
        /// </summary>
        public List<Point> GetTilesWithFlags(Rectangle worldRect, TileFlags flags)
        {
            List<Point> hits = new List<Point>();
            if (!TileRange(worldRect, out int left, out int top, out int right, out int bottom))
            {
                return hits;
            }
            // Out-of-map cells are kept in the range only when they could match (Solid with
            // OutsideIsSolid); FlagsAtTile then reports them Solid, so they appear in the result
            // with negative or past-the-edge coordinates.
            if (!(OutsideIsSolid && (flags & TileFlags.Solid) != 0))
            {
                left = Math.Max(left, 0);
                top = Math.Max(top, 0);
                right = Math.Min(right, MapWidth - 1);
                bottom = Math.Min(bottom, MapHeight - 1);
            }
            for (int mapY = top; mapY <= bottom; mapY++)
            {
              for (int mapX = left; mapX <= right; mapX++)
              {
                if ((FlagsAtTile(mapX, mapY) & flags) != 0)
                {
                    hits.Add(new Point(mapX, mapY));
                }
              }
            }
            return hits;
        }

        /// <summary>
        /// Whether any cell overlapping the world rectangle has any bit of 'flags' - the allocation
        /// -free question behind spike/liquid/ice touches (an overlap test; edges resting exactly on
        /// a tile border do not count). Cells outside the map count as TileFlags.Solid only when
        /// flags asks about Solid and OutsideIsSolid is set, like IsSolidAt.
        /// </summary>
        public bool HasTileFlags(Rectangle worldRect, TileFlags flags)
        {
            if (!TileRange(worldRect, out int left, out int top, out int right, out int bottom))
            {
                return false;
            }
            // Same early answer as IsSolid, but only when the query includes Solid; other flags
            // never match outside the map.
            if (OutsideIsSolid && (flags & TileFlags.Solid) != 0 && (left < 0 || top < 0 || right >= MapWidth || bottom >= MapHeight))
            {
                return true;
            }
            for (int mapY = Math.Max(top, 0); mapY <= Math.Min(bottom, MapHeight - 1); mapY++)
            {
              for (int mapX = Math.Max(left, 0); mapX <= Math.Min(right, MapWidth - 1); mapX++)
              {
                if ((FlagsAtTile(mapX, mapY) & flags) != 0)
                {
                    return true;
                }
              }
            }
            return false;
        }

        /// <summary>
        /// The inclusive range of cells a world rectangle overlaps (not clipped to the map), or false
        /// when the rectangle has no area.
        /// </summary>
        protected virtual bool TileRange(Rectangle worldRect, out int left, out int top, out int right, out int bottom)
        {
            EnsureTileSize();
            // Out parameters must be assigned on every path, including the false return.
            left = top = right = bottom = 0;
            if (worldRect.Width <= 0 || worldRect.Height <= 0)
            {
                return false;
            }
            // Floor division folds negative world coordinates onto themselves; truncation would merge
            // [-T, 0) with the tile at zero and let solids reach into negative world space.
            left = FloorDiv(worldRect.Left, TileWidth);
            // Right and Bottom are exclusive, so the last covered pixel is one less. A rect at
            // X=0, Width=16 with 16-pixel tiles covers only tile 0, so a rect flush against tile 1
            // does not overlap it.
            right = FloorDiv(worldRect.Right - 1, TileWidth);
            top = FloorDiv(worldRect.Top, TileHeight);
            bottom = FloorDiv(worldRect.Bottom - 1, TileHeight);
            return true;
        }

        /// <summary>
        /// Moves a world rectangle by (dx, dy), X first and then Y, stopping flush against the
        /// first solid cell on the way (the whole path is swept, so fast moves do not tunnel).
        /// hitX/hitY tell which axis collided. Cells outside the map count as solid (or empty,
        /// depending on OutsideIsSolid).
        /// </summary>
        public Rectangle MoveAndCollide(Rectangle worldRect, int dx, int dy, out bool hitX, out bool hitY)
        {
            Rectangle corrected = MoveAndCollide(worldRect, dx, dy, out MoveHit hit, false);
            hitX = hit.HitX;
            hitY = hit.HitY;
            return corrected;
        }

        /// <summary>
        /// The full movement-result bundle:
        /// hitX/hitY (with the stopped cell), landed (a downward hit) and hitCeiling (an upward hit).
        /// A downward move also stops on OneWay tiles unless dropThrough is true - pass true while an
        /// entity wants to fall through a one-way floor.
        /// </summary>
        public Rectangle MoveAndCollide(Rectangle worldRect, int dx, int dy, out MoveHit hit, bool dropThrough = false)
        {
            EnsureTileSize();
            MoveHit result = new MoveHit();
            // X is resolved before Y, and the Y sweep starts from the X-corrected rectangle, so a
            // diagonal move into a corner slides along whichever axis is still free.
            if (dx != 0)
            {
                worldRect = MoveAlongAxis(worldRect, dx, horizontal: true, dropThrough, out bool hitX, out Point tileX);
                result.HitX = hitX;
                result.TileX = tileX;
            }
            if (dy != 0)
            {
                worldRect = MoveAlongAxis(worldRect, dy, horizontal: false, dropThrough, out bool hitY, out Point tileY);
                result.HitY = hitY;
                result.TileY = tileY;
                // Landed and HitCeiling stay false on a purely horizontal move, since dy == 0
                // skips this block.
                result.Landed = hitY && dy > 0;
                result.HitCeiling = hitY && dy < 0;
            }
            hit = result;
            return worldRect;
        }

        /// <summary>
        /// Moves along one axis: the rectangle edge leading the move stops flush against
        /// the first solid cell in the swept path; a downward move also stops on OneWay cells unless
        /// dropThrough is set. hitTile is the stopped cell; (0, 0) on a miss.
        /// </summary>
        protected virtual Rectangle MoveAlongAxis(Rectangle r, int d, bool horizontal, bool dropThrough, out bool hit, out Point hitTile)
        {
            hit = false;
            hitTile = new Point();
            // The swept region: the leading edge sweeps the distance d.
            Rectangle swept;
            if (horizontal)
            {
                // For negative d the swept box starts d pixels back and grows by -d. Example:
                // X=40, W=10, d=-5 gives X=35, W=15.
                swept = d > 0 ? new Rectangle(r.X, r.Y, r.Width + d, r.Height) : new Rectangle(r.X + d, r.Y, r.Width - d, r.Height);
            }
            else
            {
                swept = d > 0 ? new Rectangle(r.X, r.Y, r.Width, r.Height + d) : new Rectangle(r.X, r.Y + d, r.Width, r.Height - d);
            }
            // Holds the candidate new X (or Y) of the rectangle, not an edge; it starts at the
            // full move, which is kept when nothing stops it.
            int leading = (horizontal ? r.X : r.Y) + d;
            int step = horizontal ? TileWidth : TileHeight;
            int across = horizontal ? TileHeight : TileWidth;
            // The corner rule: when two walls stop the move at the same position, the tile whose
            // center is nearer the entity's center wins; equal -> first found.
            double entityCenter = horizontal ? r.Y + (r.Height / 2.0) : r.X + (r.Width / 2.0);
            double bestCenterDistance = 0;
            bool found = false;
            if (!TileRange(swept, out int left, out int top, out int right, out int bottom))
            {
                return r;
            }
            // With OutsideIsSolid the range stays unclipped, so out-of-map cells are visited and
            // FlagsAtTile reports them Solid, stopping the move at the map edge.
            if (!OutsideIsSolid)
            {
                left = Math.Max(left, 0);
                top = Math.Max(top, 0);
                right = Math.Min(right, MapWidth - 1);
                bottom = Math.Min(bottom, MapHeight - 1);
            }
            // A downward move stops on one-way tiles too, unless the entity drops through them.
            bool stopsOnOneWay = !horizontal && d > 0 && !dropThrough;
            for (int mapY = top; mapY <= bottom; mapY++)
            {
              for (int mapX = left; mapX <= right; mapX++)
              {
                TileFlags flags = FlagsAtTile(mapX, mapY);
                // Solid stops every move; one-way tiles stop only a downward move.
                if ((flags & TileFlags.Solid) == 0 && !(stopsOnOneWay && (flags & TileFlags.OneWay) != 0))
                {
                    continue;
                }
                int wall = (horizontal ? mapX : mapY) * step;
                int wallEnd = wall + step;
                int edge;
                if (d > 0) // moving right / down - stop at the wall's near edge
                {
                    // Cells that start level with or behind the leading edge are skipped, so a
                    // rectangle already overlapping a solid cell is not pushed back by it.
                    if (wall < (horizontal ? r.Right : r.Bottom))
                    {
                        continue; // not ahead of the leading edge
                    }
                    // Places the right/bottom edge on the wall. Example: width 10, wall at 48
                    // gives new X 38, right edge 48.
                    edge = wall - (horizontal ? r.Width : r.Height);
                }
                else
                {
                    if (wallEnd > (horizontal ? r.Left : r.Top))
                    {
                        continue; // not ahead
                    }
                    edge = wallEnd;
                }
                // Distance on the cross axis between the cell's centre and the entity's centre,
                // used only to break ties between walls stopping at the same position.
                double centerDistance = Math.Abs(((horizontal ? mapY : mapX) * across) + (across / 2.0) - entityCenter);
                // A closer wall always wins; at equal distance the tile whose center is nearer the
                // entity's center (the first one found when its center is equally near too).
                if ((d > 0 ? edge < leading : edge > leading) || found && edge == leading && centerDistance < bestCenterDistance)
                {
                    leading = edge;
                    bestCenterDistance = centerDistance;
                    hitTile = new Point(mapX, mapY);
                    found = true;
                }
              }
            }
            hit = found;
            return horizontal ? new Rectangle(leading, r.Y, r.Width, r.Height) : new Rectangle(r.X, leading, r.Width, r.Height);
        }

        private void EnsureTileSize()
        {
            if (TileWidth <= 0 || TileHeight <= 0)
            {
                throw new InvalidOperationException("The tile map has no tile size yet. Call Initialize first.");
            }
        }

        /// <summary>
        /// Assigns gameplay behaviour to every cell drawn with 'tile' on any layer: Solid blocks
        /// movement, OneWay stops only downward movement; replaces the tile's previous assignment
        /// (and, on a collision layer, the default Solid).
        /// </summary>
        public void SetTileFlags(int tile, TileFlags flags)
        {
            // NODRAW (-1) is rejected here; empty cells never carry flags.
            if (tile < 0)
            {
                throw new ArgumentException($"A tile number is 0 or more; got {tile}.", nameof(tile));
            }
            _tileFlags[tile] = flags;
        }

        /// <summary>
        /// The flags assigned to a tile; TileFlags.None for an unregistered tile,
        /// NODRAW, or any number outside the drawn tiles.
        /// </summary>
        public TileFlags GetTileFlags(int tile)
        {
            return _tileFlags.TryGetValue(tile, out TileFlags flags) ? flags : TileFlags.None;
        }

        /// <summary>
        /// Whether tile flags have been assigned with SetTileFlags - also when they were
        /// TileFlags.None.
        /// </summary>
        public bool HasRegisteredTileFlags(int tile)
        {
            return _tileFlags.ContainsKey(tile);
        }

        /// <summary>
        /// Removes a tile's flag assignment, back to the unregistered defaults; returns
        /// whether one existed.
        /// </summary>
        public bool ClearTileFlags(int tile)
        {
            return _tileFlags.Remove(tile);
        }

        /// <summary>
        /// Animates every cell drawn with 'tile': 'frames' name a run of tiles, each shown for
        /// 'ticksPerFrame' update ticks (UpdateTileAnimations) - a coin spin, water, lava.
        /// Replaces the tile's previous animation; collision still reads the stored tile.
        /// </summary>
        public void SetTileAnimation(int tile, int[] frames, int ticksPerFrame)
        {
            if (tile < 0)
            {
                throw new ArgumentException($"A tile number is 0 or more; got {tile}.", nameof(tile));
            }
            if (frames == null)
            {
                throw new ArgumentNullException(nameof(frames));
            }
            if (frames.Length == 0)
            {
                throw new ArgumentException("An animation needs at least one frame.", nameof(frames));
            }
            if (ticksPerFrame < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(ticksPerFrame), "Each frame must be shown for at least one tick.");
            }
            foreach (int frame in frames)
            {
                if (frame < 0)
                {
                    throw new ArgumentException($"A frame is a tile number, 0 or more; got {frame}.", nameof(frames));
                }
                if (_spriteSheet != null && !_spriteSheet.HasTile(frame))
                {
                    throw new ArgumentException($"The sprite sheet has no tile with index {frame}.", nameof(frames));
                }
            }
            // The frames are cloned, so later edits to the caller's array do not change the
            // running animation.
            _tileAnimations[tile] = new TileAnimation { Frames = (int[])frames.Clone(), TicksPerFrame = ticksPerFrame };
        }

        /// <summary>
        /// Removes a tile's animation, back to its single frame; returns whether one
        /// existed.
        /// </summary>
        public bool ClearTileAnimation(int tile)
        {
            return _tileAnimations.Remove(tile);
        }

        /// <summary>
        /// Advances every animated tile one step: call once per game tick; the tick
        /// count wraps back to 0 after int.MaxValue.
        /// </summary>
        public void UpdateTileAnimations()
        {
            // Wraps explicitly instead of overflowing to int.MinValue, which would make the frame
            // index in GetDrawnTile negative. The wrap restarts the cycle, so animations may jump
            // one frame once.
            _animationTick = _animationTick == int.MaxValue ? 0 : _animationTick + 1;
        }

        /// <summary>
        /// The running total of UpdateTileAnimations calls - the tick clock the animations advance
        /// on. It wraps the way the animations do.
        /// </summary>
        public int TileAnimationTick => _animationTick;

        /// <summary>
        /// Restarts every animation at its first frame (every tile drawn on its first frame).
        /// </summary>
        public void ResetTileAnimations()
        {
            _animationTick = 0;
        }

        /// <summary>
        /// Gives a tile art taller than the map's TileHeight (a tree or house): 'imageHeight' is the
        /// tile's whole drawn height in sheet pixels. The sheet rectangle grows upwards from the
        /// tile's bottom row, so the art's bottom sits on the cell's bottom edge and the rest rises
        /// above the cell; the sheet must have enough pixels above the tile. Collision reads the
        /// cell itself only - the taller image is art only.
        /// </summary>
        public void SetTileOverhang(int tile, int imageHeight)
        {
            // The height check runs before the sprite-sheet check; before Initialize TileHeight is
            // 0, so any non-negative height passes here and the null sheet throws next.
            if (imageHeight < TileHeight)
            {
                throw new ArgumentOutOfRangeException(nameof(imageHeight), $"A tile's art cannot be shorter than the map's TileHeight ({TileHeight}); got {imageHeight}.");
            }
            if (_spriteSheet == null)
            {
                throw new InvalidOperationException("The tile map has no sprite sheet loaded yet.");
            }
            if (!_spriteSheet.TryGetTileRect(tile, out int sheetX, out int sheetY, out int spriteWidth, out int spriteHeight))
            {
                throw new ArgumentException($"The sprite sheet has no tile with index {tile}.", nameof(tile));
            }
            // The sheet pixels from the sheet's top edge down to the tile's bottom row cap the height.
            int pixelsAbove = sheetY + spriteHeight;
            int sheetTop = pixelsAbove - imageHeight;
            if (sheetTop < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(imageHeight), $"Tile {tile} has only {pixelsAbove} sheet pixel{(pixelsAbove == 1 ? string.Empty : "s")} above its own bottom edge; {imageHeight} does not fit.");
            }
            // The bottom row of the sheet tile is shown on the cell's own bottom edge, art above.
            _spriteSheet.SetTileRect(tile, sheetX, sheetTop, spriteWidth, imageHeight);
            // Only ever grows: ClearTileOverhang shrinks the tile but the render margin keeps the
            // largest height ever set.
            _maxOverhangExtra = Math.Max(_maxOverhangExtra, imageHeight - TileHeight);
        }

        /// <summary>
        /// Makes a tile's art one cell high again.
        /// </summary>
        public void ClearTileOverhang(int tile)
        {
            // Re-cuts the rectangle TileHeight tall up from the same bottom row.
            SetTileOverhang(tile, TileHeight);
        }

        /// <summary>
        /// How many extra bottom rows the render pass reads so a tile whose art rises above its
        /// cell is drawn while any part of it is on screen (0 while no widened tile exists).
        /// </summary>
        protected int OverhangMarginRows => _maxOverhangExtra > 0 ? (_maxOverhangExtra + TileHeight - 1) / TileHeight : 0;

        /// <summary>
        /// Where a drawn frame's art is drawn at: the cell's own top edge for ordinary tiles; for a
        /// frame widened with SetTileOverhang its bottom row sits on the cell's own bottom
        /// edge, so the art rises above the footprint.
        /// </summary>
        protected Point ArtDrawPosition(Point footprintTopLeft, int frameIndex)
        {
            if (_spriteSheet != null && _spriteSheet.TryGetTileRect(frameIndex, out _, out _, out _, out int spriteHeight) && spriteHeight != TileHeight)
            {
                // Lifts the draw point by the extra height. Example: 40-pixel art on 16-pixel
                // tiles is drawn 24 pixels above the cell's top.
                return new Point(footprintTopLeft.X, footprintTopLeft.Y - (spriteHeight - TileHeight));
            }
            return footprintTopLeft;
        }

        /// <summary>
        /// Sets (or updates) a layer's scroll factors for X and Y - see <see cref="LayerData.ScrollFactorX"/>.
        /// </summary>
        /// <param name="layer">0..<see cref="LayerCount"/>-1.</param>
        public void SetLayerScroll(int layer, float factorX, float factorY)
        {
            LayerData l = LayerAt(layer);
            l.ScrollFactorX = factorX;
            l.ScrollFactorY = factorY;
        }

        public void GetLayerScroll(int layer, out float factorX, out float factorY)
        {
            LayerData l = LayerAt(layer);
            factorX = l.ScrollFactorX;
            factorY = l.ScrollFactorY;
        }

        /// <summary>
        /// Whether a layer renders - <see cref="LayerData.Visible"/>.
        /// </summary>
        public bool GetLayerVisible(int layer)
        {
            return LayerAt(layer).Visible;
        }

        /// <summary>
        /// Shows or hides a layer; a hidden layer draws nothing but still answers tile and
        /// collision queries.
        /// </summary>
        public void SetLayerVisible(int layer, bool visible)
        {
            LayerAt(layer).Visible = visible;
        }

        /// <summary>
        /// The map's background layers, bottom to top.
        /// </summary>
        public IReadOnlyList<ParallaxLayer> Backgrounds => _backgrounds;

        /// <summary>
        /// Adds a background layer - it is drawn over what is already there - and returns it.
        /// </summary>
        public ParallaxLayer AddBackground(ParallaxLayer background)
        {
            if (background == null)
            {
                throw new ArgumentNullException(nameof(background));
            }
            _backgrounds.Add(background);
            return background;
        }

        /// <summary>
        /// Removes a background; false when it was not registered.
        /// </summary>
        public bool RemoveBackground(ParallaxLayer background)
        {
            return _backgrounds.Remove(background);
        }

        /// <summary>
        /// Removes every background layer.
        /// </summary>
        public void ClearBackgrounds()
        {
            _backgrounds.Clear();
        }

        /// <summary>
        /// A map offset scaled by a layer's factor, floored to whole pixels. 1.0 keeps the offset
        /// exact.
        /// </summary>
        protected static int ScrolledOffset(int offset, float factor)
        {
            // Factor 1 skips the float path so normal layers stay pixel-exact. Floor keeps
            // negatives consistent: 101 × 0.5 gives 50, -101 × 0.5 gives -51.
            return factor == 1f ? offset : (int)Math.Floor((double)offset * factor);
        }

        /// <summary>
        /// The tile position of a screen pixel based on the map offset.
        /// </summary>
        public virtual Point ScreenToTile(int screenX, int screenY)
        {
            // The offsets are the world position at the screen's top-left corner, so the world pixel
            // under a screen pixel is screen + offset - floor-divided since the offsets may be negative.
            int tileX = FloorDiv(screenX + MapXOffset, TileWidth);
            int tileY = FloorDiv(screenY + MapYOffset, TileHeight);
            return new Point(tileX, tileY);
        }

        /// <summary>
        /// Integer division that rounds towards negative infinity. Tile indices need this for
        /// negative positions: truncation would alias the tile at -1 onto the tile at 0 and make
        /// solid geometry reach into negative world space.
        /// </summary>
        protected static int FloorDiv(int value, int divisor)
        {
            int quotient = value / divisor;
            // Divisor zero throws DivideByZeroException, which is why callers use EnsureTileSize.
            // Example: -1/16 gives quotient 0 and remainder -1, so the result is -1; -16/16 is
            // exact, giving -1.
            return (value % divisor != 0 && (value < 0) != (divisor < 0)) ? quotient - 1 : quotient;
        }

        /// <summary>
        /// Outlines the tile under a screen pixel in white.
        /// </summary>
        public void HighlightTile(int screenX, int screenY)
        {
            Point tile = ScreenToTile(screenX, screenY);
            Point draw = MapToScreen(tile.X, tile.Y);
            var rect = new SDL.SDL_Rect
            {
                x = draw.X,
                y = draw.Y,
                w = TileWidth,
                h = TileHeight,
            };
            SDL.SDL_SetRenderDrawColor(_renderer, 255, 255, 255, 255);
            SDL.SDL_RenderDrawRect(_renderer, ref rect);
        }

        public void Render(IntPtr renderer, int x, int y)
        {
            RenderInternal(renderer, x, y);
        }

        /// <summary>
        /// Aims the camera to centre a map tile; with autoCenter it gets there a few pixels a
        /// frame from the current position, otherwise it is a direct move.
        /// </summary>
        public void CenterOnTile(int mapX, int mapY)
        {
            // Top-left offset that puts the tile's centre mid-screen. Example: tile 10, 16-pixel
            // tiles, 320-pixel display: 160 - 160 + 8 = 8. No clamping is applied.
            _targetX = (mapX * TileWidth) - (DisplayWidth / 2) + (TileWidth / 2);
            _targetY = (mapY * TileHeight) - (DisplayHeight / 2) + (TileHeight / 2);
            if (!AutoCenter)
            {
                MapXOffset = _targetX;
                MapYOffset = _targetY;
            }
        }

        public void MapLogic()
        {
            // Visible is written by RenderMapObjects, so an object off screen at the last render
            // is not updated. Adding or removing map objects inside Update alters the list
            // mid-enumeration, which List<T> rejects with InvalidOperationException.
            foreach (BaseTileMapObject tmo in _mapObjects.Where(obj => obj.Visible))
            {
                tmo.Update();
            }
        }

        /// <summary>
        /// The screen position of a tile position based on the map offset.
        /// </summary>
        protected Point MapToScreen(int mapX, int mapY)
        {
            return TileToScreen(mapX, mapY, MapXOffset, MapYOffset);
        }

        protected virtual Point TileToScreen(int tileX, int tileY, int offsetX, int offsetY)
        {
            int destX = (tileX * TileWidth) - offsetX;
            int destY = (tileY * TileHeight) - offsetY;
            return new Point(destX, destY);
        }

        /// <summary>
        /// Moves the map offset a fraction of the remaining distance toward the target, at least
        /// one pixel while it is not there yet.
        /// </summary>
        protected void ProcessAutoCenter()
        {
            MapXOffset += CatchUpStep(_targetX - MapXOffset);
            MapYOffset += CatchUpStep(_targetY - MapYOffset);
        }

        private int CatchUpStep(int distance)
        {
            // Truncates toward zero, so each step is at most the remaining distance and never
            // overshoots. Example: 100 gives 12; 5 gives 0, raised to 1 so the camera always
            // arrives.
            int chase = distance / _catchupSpeed;
            if (chase == 0 && distance != 0)
            {
                chase = distance > 0 ? 1 : -1;
            }
            return chase;
        }

        protected virtual void RenderInternal(IntPtr renderer, int renderX, int renderY)
        {
            if (AutoCenter)
            {
                // Auto-centring advances once per render, so its speed is tied to frame rate, not
                // to game ticks.
                ProcessAutoCenter();
            }
            // Background layers first, bottom to top, given the map offsets.
            foreach (ParallaxLayer background in _backgrounds)
            {
                // Backgrounds receive the raw map offset and apply their own scroll rules; layer
                // scroll factors do not affect them.
                background.Draw(MapXOffset, MapYOffset, DisplayWidth, DisplayHeight);
            }
            // Every visible map layer is drawn at its scrolled offset (layer 0 bottom, last layer
            // top).
            foreach (LayerData mapLayer in _layerData)
            {
                if (!mapLayer.Visible)
                {
                    continue;
                }
                // Each layer scrolls by its own factor, so tile queries (which use the unscaled
                // offset) match only layers at factor 1.
                int layerOffsetX = ScrolledOffset(MapXOffset, mapLayer.ScrollFactorX);
                int layerOffsetY = ScrolledOffset(MapYOffset, mapLayer.ScrollFactorY);
                RenderLayerTiles(mapLayer, layerOffsetX, layerOffsetY);
            }

            RenderMapObjects();
        }

        /// <summary>
        /// Draws every on-screen tile of one layer for the given offset - the loop
        /// <see cref="RenderInternal"/> runs per layer; a subclass may override it.
        /// </summary>
        protected virtual void RenderLayerTiles(LayerData mapLayer, int offsetX, int offsetY)
        {
            // Visible cell range, with end and bottom exclusive; +1 covers the partly shown tile
            // at the far edge. Example: offset 20, 16-pixel tiles, 320-pixel display: columns 1 up
            // to 22.
            int start = Math.Max(FloorDiv(offsetX, TileWidth), 0);
            int top = Math.Max(FloorDiv(offsetY, TileHeight), 0);
            int end = Math.Min(FloorDiv(offsetX + DisplayWidth, TileWidth) + 1, MapWidth);
            // Bottom edge reads OverhangMarginRows extra rows so art rising above a cell is still
            // drawn when its cell sits just below the display's bottom edge.
            int bottom = Math.Min(FloorDiv(offsetY + DisplayHeight, TileHeight) + 1 + OverhangMarginRows, MapHeight);
            for (int mapY = top; mapY < bottom; mapY++)
            {
              for (int mapX = start; mapX < end; mapX++)
              {
                  int tile = GetFrameFromMap(mapLayer.Map, mapX, mapY);
                  if (tile is not NODRAW)
                  {
                      Point cell = TileToScreen(mapX, mapY, offsetX, offsetY);
                      int frame = GetDrawnTile(tile);
                      Point art = ArtDrawPosition(cell, frame);
                      _spriteSheet.Draw(art.X, art.Y, frame);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the map objects in front of the map, at their world positions minus the map offset;
        /// each object's Visible is set to whether it is on screen.
        /// </summary>
        protected void RenderMapObjects()
        {
            foreach (BaseTileMapObject tmo in _mapObjects)
            {
                Rectangle spriteRect = tmo.Sprite.GetBoundingBox();
                // Turns the world box into screen space for the on-screen test.
                spriteRect.Offset(-MapXOffset, -MapYOffset);

                tmo.Visible = IsRectangleOnScreen(spriteRect);
                if (tmo.Visible)
                {
                    RenderWorldObject(tmo);
                }
            }
        }

        protected int GetFrameFromMap(int[,] map, int mapX, int mapY)
        {
            if (map == null || mapX < 0 || mapX >= map.GetLength(1) || mapY < 0 || mapY >= map.GetLength(0))
            {
                return NODRAW;
            }
            return map[mapY, mapX];
        }

        protected bool IsRectangleOnScreen(Rectangle rect)
        {
            // Strict comparisons: a 16-wide box at X = -16 only touches the left edge and counts
            // as off screen.
            return rect.X > -rect.Width && rect.X < DisplayWidth && rect.Y > -rect.Height && rect.Y < DisplayHeight;
        }

        protected void RenderWorldObject(BaseTileMapObject tmo)
        {
            tmo.Sprite.DrawAt(tmo.X - MapXOffset, tmo.Y - MapYOffset);
        }

        protected void DumpMap(string filename)
        {
            List<string> strs = new List<string>();
            for (int y = 0; y < MapHeight; y++)
            {
                StringBuilder sb = new();
                for (int x = 0; x < MapWidth; x++)
                {
                    // Reads the active layer only; indices other than -1, 0, 1 and 2 print as "?".
                    switch (Map[y, x])
                    {
                        case NODRAW:
                            sb.Append(" ");
                            // continue here moves on to the next x of the for loop.
                            continue;
                        case 0:
                            sb.Append("+");
                            continue;
                        case 1:
                            sb.Append("#");
                            continue;
                        case 2:
                            sb.Append("%");
                            continue;
                        default:
                            sb.Append("?");
                            continue;
                    }
                }
                strs.Add(sb.ToString());
            }
            File.WriteAllLines(filename, strs);
        }

        /// <summary>One tile animation: cycles through 'Frames' - TicksPerFrame update ticks
        /// (UpdateTileAnimations) on each - indefinitely.</summary>
        private sealed class TileAnimation
        {
            public int[] Frames;
            public int TicksPerFrame;
        }
    }
}
