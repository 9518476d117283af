#nullable enable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

//
// SpriteFusion tilemap support.
//
// SpriteFusion (https://spritefusion.com) exports a tilemap as a JSON file describing a tile map,
// the tile ids used by that map, and which layers are solid. It doesn't hold the image file itself
// though. It expects the look-up for interpreting these ids to be provided by the developer in the
// form of a sprite sheet, the big image that holds every sprite used by the game.
//
// The basic use for this class is to read that exported file using LoadFromFile(string).
//

namespace ELVIRO.SpriteFusion
{
    /// <summary>
    /// Low level class need to decode a map file exported from SpriteFusion and convert them into
    /// things ELVIRO understands. By itself, it's not much use to a developer.
    /// <para /> You can load a file using <see cref="LoadFromFile(System.String)"/>.
    /// </summary>
    public class SpriteFusionMapInfo
    {
        /// <summary>
        /// The size, in pixels, of the tiles used by this map. This is a square size, so 8 means each
        /// tile is an 8 x 8 block.
        /// </summary>
        /// <value>The side length, in pixels, of one tile.</value>
        public int TileSize { get; set; }

        /// <summary>
        /// The width of the map.
        /// </summary>
        /// <value>The map width, in tiles.</value>
        public int MapWidth { get; set; }

        /// <summary>
        /// The height of the map.
        /// </summary>
        /// <value>The map height, in tiles.</value>
        public int MapHeight { get; set; }

        /// <summary>
        /// The list of layers exported by SpriteFusion. Each layer is its own object, so they can be
        /// drawn separately and tested for collisions individually.
        /// </summary>
        /// <value>
        /// The layers, in the order they appear in the exported file.
        /// </value>
        public Layer[]? Layers { get; set; }

        /// <summary>
        /// One layer of a SpriteFusion tilemap.
        /// </summary>
        public class Layer
        {
            /// <summary>
            /// The name of this layer as given in SpriteFusion.
            /// </summary>
            /// <value>The layer name.</value>
            public string? Name { get; set; }
            /// <summary>
            /// The tiles that make up this layer. Any tile position that isn't also in this list is
            /// simply empty for this layer.
            /// </summary>
            /// <value>The tiles drawn on this layer.</value>
            public Tile[]? Tiles { get; set; }
            /// <summary>
            /// Whether things can stand on, or be blocked by, the tiles on this layer.
            /// </summary>
            /// <value>True if this layer is solid, false otherwise.</value>
            public bool Collider { get; set; }
        }

        /// <summary>
        /// One placed tile within a <see cref="Layer"/>.
        /// </summary>
        public class Tile
        {
            /// <summary>
            /// The id of the tile used. This is an index into the sprite sheet, which is why a sprite
            /// sheet has to be supplied alongside the map.
            /// </summary>
            /// <value>The tile id, as text exactly as it appears in the file.</value>
            public string? Id { get; set; }
            /// <summary>
            /// The column of this tile, in tiles, not pixels.
            /// </summary>
            /// <value>The x position, in tiles.</value>
            public int X { get; set; }
            /// <summary>
            /// The row of this tile, in tiles, not pixels.
            /// </summary>
            /// <value>The y position, in tiles.</value>
            public int Y { get; set; }
        }

        // The sprite sheet is cut into tiles in rows, left to right and top to bottom, so the index
        // of a sprite in the sprite sheet is also its id as far as the map is concerned.
        //

        /// <summary>
        /// Loads a tilemap exported from SpriteFusion as a .tilemap (JSON) file and returns it as a
        /// <see cref="SpriteFusionMapInfo"/>.
        /// </summary>
        /// <param name="filePath">The path of the exported tilemap file.</param>
        /// <returns>The loaded tilemap information.</returns>
        /// <exception cref="System.IO.FileNotFoundException">The file given doesn't exist.</exception>
        public static SpriteFusionMapInfo LoadFromFile(string filePath)
        {
            // File.Exists also returns false for a null or malformed path, or one the caller may
            // not read, so all of those surface as FileNotFoundException too.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("The specified tilemap file was not found.", filePath);
            }

            string jsonString = File.ReadAllText(filePath);

            // Keys whose case differs from the property names, such as 'tileSize' or 'mapWidth',
            // still bind to TileSize and MapWidth.
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // The '!' only silences the nullable warning; it adds no check at run time.
            return JsonSerializer.Deserialize<SpriteFusionMapInfo>(jsonString, options)!;
        }

        // Each exported layer becomes its own LayerData. The layers are walked in reverse, so the
        // last layer in the file becomes the first layer of the map.
        //
        internal List<BaseTileMap.LayerData> GetMapData()
        {
            List<BaseTileMap.LayerData> thisMap = new List<BaseTileMap.LayerData>();

            if (Layers == null)
            {
                throw new InvalidDataException("The tilemap file has no layers.");
            }

            // GetBaseTiles walks Layers forward, so the layer numbers it hands out follow file
            // order, not the order built here.
            foreach (Layer layer in Layers.Reverse())
            {
                // 'int' defaults to 0, and 0 is a perfectly good tile id on a sprite sheet, so a cell
                // that no tile covers is given -1 up front rather than guessed at afterwards.
                //
                int[,] tiledata = new int[MapHeight, MapWidth];

                for (int y = 0; y < MapHeight; y++)
                {
                    for (int x = 0; x < MapWidth; x++)
                    {
                        tiledata[y, x] = -1;
                    }
                }

                // A layer with no tile list stays entirely -1.
                foreach (Tile tile in (layer.Tiles ?? Array.Empty<Tile>()))
                {
                    // Any integer is accepted here, negatives included. Only GetBaseTiles checks
                    // ids against the sprite sheet.
                    int tileid = ParseTileId(tile, layer);

                    // On a 20 x 15 map, X must be 0 to 19 and Y must be 0 to 14.
                    if (tile.X < 0 || tile.X >= MapWidth || tile.Y < 0 || tile.Y >= MapHeight)
                    {
                        throw new InvalidDataException($"Layer '{layer.Name}' has a tile at ({tile.X}, {tile.Y}), outside the {MapWidth} x {MapHeight} map.");
                    }

                    // If two tiles on one layer share a cell, the one later in the file wins.
                    tiledata[tile.Y, tile.X] = tileid;
                }

                // Map[y, x], so the row is written first even though X is normally given before Y.
                //
                BaseTileMap.LayerData data = new BaseTileMap.LayerData
                {
                    Map = tiledata,
                    Collides = layer.Collider,
                    Name = layer.Name
                };

                thisMap.Add(data);
            }

            return thisMap;
        }

        // Builds one BaseTile for each distinct tile id the map uses. Only the tiles the map
        // actually drops in need building.
        //
        internal List<BaseTile> GetBaseTiles(int SheetWidth, int SheetHeight)
        {
            // Built once, so a tile id indexes straight into it.
            Point[] offsets = GetFrameOffsets(SheetWidth, SheetHeight);
            // Keyed by id, so each id appears once however many times the map uses it.
            Dictionary<int, BaseTile> tilesById = new Dictionary<int, BaseTile>();
            int layerIndex = 0;

            // If Layers is null, this throws NullReferenceException rather than the
            // InvalidDataException that GetMapData gives.
            foreach (Layer layer in Layers!)
            {
                foreach (Tile tile in (layer.Tiles ?? Array.Empty<Tile>()))
                {
                    int tileid = ParseTileId(tile, layer);

                    // A 64 x 32 sheet at tile size 16 has 4 x 2 = 8 tiles, so ids 0 to 7 are
                    // valid.
                    if (tileid < 0 || tileid >= offsets.Length)
                    {
                        throw new InvalidDataException($"Layer '{layer.Name}' uses tile id {tileid}, but the sprite sheet only has {offsets.Length} tiles ({SheetWidth} x {SheetHeight} pixels at tile size {TileSize}).");
                    }

                    BaseTile baseTile = new BaseTile
                    {
                        Layer = layerIndex,
                        Index = tileid,
                        Name = $"Tile{tileid}",
                        XOffset = offsets[tileid].X,
                        YOffset = offsets[tileid].Y,
                        Width = TileSize,
                        Height = TileSize
                    };

                    // An id used on several layers keeps the Layer value of the last layer that
                    // uses it.
                    tilesById[tileid] = baseTile;
                }

                layerIndex++;
            }

            // The result isn't sorted by id; each tile carries its id in Index.
            return tilesById.Select(x => x.Value).ToList();
        }

        // Ids are written in the file as text. The golden rule is to always validate and error handle
        // so this throws InvalidDataException rather than a raw 'Format' exception.
        //
        private static int ParseTileId(Tile tile, Layer layer)
        {
            // Invariant culture with Integer style allows surrounding spaces and a leading sign,
            // but rejects "3.0" or "1,000". A null Id fails too.
            if (!int.TryParse(tile.Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
            {
                throw new InvalidDataException($"Layer '{layer.Name}' has a tile with the id '{tile.Id}', which is not a number.");
            }

            return id;
        }

        // Every tile of the sprite sheet, in order, left to right and top to bottom, with the
        // pixel position of its top-left corner. Only tiles that fit completely on the sheet are
        // counted.
        //
        internal Point[] GetFrameOffsets(int SheetWidth, int SheetHeight)
        {
            List<Point> offsets = new List<Point>();
            // Integer division drops any partial tile: a 70 px wide sheet at 16 px gives 4
            // columns, and the last 6 px are ignored. A TileSize of 0 throws
            // DivideByZeroException.
            int columns = SheetWidth / TileSize;
            int rows = SheetHeight / TileSize;

            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    // Row-major order, so id = row * columns + column. With 4 columns at 16 px, id
                    // 6 is row 1, column 2, at (32, 16).
                    offsets.Add(new Point
                    {
                        X = column * TileSize,
                        Y = row * TileSize
                    });
                }
            }

            return offsets.ToArray();
        }
    }
}
