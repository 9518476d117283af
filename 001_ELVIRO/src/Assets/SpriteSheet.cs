using System;
using System.Collections.Generic;
using System.Drawing;
using ELVIRO.Interfaces;
using SDL2;

namespace ELVIRO
{
    /// <summary>
    /// Tiles stays null with the two path-only constructors, so every lookup reports no tile and
    /// Draw does nothing.
    /// </summary>
    public class SpriteSheet : ISpriteSheet
    {
        private readonly SpriteBase _spriteSheet;
        private readonly IntPtr _renderer;

        // Tile-offset lookup cache, rebuilt only when the Tiles collection changes, so
        // HasTile/TryGetTileRect/SetTileRect/Draw get an O(1) dictionary hit.
        private Dictionary<int, BaseTile> _tileLookup;
        private List<BaseTile> _lookupSource;
        private int _lookupCount = -1;

        /// <summary>
        /// Holds the centre of the last tile drawn. It stays (0,0) until the first successful Draw,
        /// and a missing frame leaves it unchanged.
        /// </summary>
        public Point MidSprite => _midSprite;
        public bool ShowHitbox { get; set; }
        public List<BaseTile> Tiles { get; set; }
        public int SheetWidth => _spriteSheet.Width;
        public int SheetHeight => _spriteSheet.Height;

        private Point _midSprite = new Point(0, 0);

        public SpriteSheet(IntPtr renderer, string spriteSheetPath, List<BaseTile> tiles)
        {
            _renderer = renderer;
            _spriteSheet = new SpriteBase(renderer, spriteSheetPath);
            Tiles = tiles;
        }

        public SpriteSheet(IntPtr renderer, string spriteSheetPath)
        {
            _renderer = renderer;
            _spriteSheet = new SpriteBase(renderer, spriteSheetPath);
        }

        public SpriteSheet(IntPtr renderer, ResourceInfo sheet)
        {
            _renderer = renderer;
            _spriteSheet = new SpriteBase(renderer, sheet);
        }

        // O(1) lookup, rebuilding the index only when Tiles is replaced/resized. First
        // non-null tile with that Index wins.
        private BaseTile FindTile(int frameIndex)
        {
            var tiles = Tiles;
            if (tiles == null) return null;

            // Only a different list instance or a changed Count triggers a rebuild. Adding or
            // removing tiles in the same list is caught by the Count check.
            if (_tileLookup == null || !ReferenceEquals(_lookupSource, tiles) || _lookupCount != tiles.Count)
            {
                var lookup = new Dictionary<int, BaseTile>(tiles.Count);
                foreach (var t in tiles)
                    if (t != null && !lookup.ContainsKey(t.Index))
                        lookup.Add(t.Index, t);
                _tileLookup = lookup;
                _lookupSource = tiles;
                _lookupCount = tiles.Count;
            }

            return _tileLookup.TryGetValue(frameIndex, out var found) ? found : null;
        }

        // ── ISpriteSheet ──────────────────────────────────────────────────────────

        /// <summary>Returns true if a tile with the given index exists.</summary>
        public bool HasTile(int frameIndex) => FindTile(frameIndex) != null;

        /// <summary>Returns the source rect for a tile. Returns false if not found.</summary>
        public bool TryGetTileRect(int frameIndex, out int x, out int y, out int width, out int height)
        {
            var tile = FindTile(frameIndex);
            // C# requires out parameters to be assigned even on a miss, so all four become 0.
            if (tile == null) { x = y = width = height = 0; return false; }
            x = tile.XOffset; y = tile.YOffset; width = tile.Width; height = tile.Height;
            return true;
        }

        /// <summary>Sets the source rect for an existing tile. Returns false if not found.</summary>
        public bool SetTileRect(int frameIndex, int x, int y, int width, int height)
        {
            var tile = FindTile(frameIndex);
            if (tile == null) return false;
            // Edits the cached tile object in place. Index is not touched, so the lookup built
            // from it stays valid.
            tile.XOffset = x; tile.YOffset = y; tile.Width = width; tile.Height = height;
            return true;
        }

        public void Draw(int x, int y, int frameIndex)
        {
            var tile = FindTile(frameIndex);
            if (tile != null)
            {
                var src = new SDL.SDL_Rect { x = tile.XOffset, y = tile.YOffset, w = tile.Width, h = tile.Height };
                // The destination uses the tile's own size, so the tile is drawn unscaled with its
                // top-left corner at (x, y).
                var dst = new SDL.SDL_Rect { x = x, y = y, w = tile.Width, h = tile.Height };
                SDL.SDL_RenderCopy(_renderer, _spriteSheet.Image, ref src, ref dst);
                // Midpoint of the tile just drawn.
                _midSprite = new Point(x + (tile.Width >> 1), y + (tile.Height >> 1));
            }
        }
    }
}
