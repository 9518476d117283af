/*
 * Builds a tile map in code rather than from a map file. The sized Initialize must run first: it
 * sets the map and tile sizes, starts an empty layer list and cuts the sprite sheet into a grid of
 * tiles. Layers are then added with AddLayer, usually made by the static helpers, which create
 * blank layers, fill them or generate a sine-shaped cave.
 */
using SDL2;
using System;
using System.Collections.Generic;
using ELVIRO.Interfaces;

namespace ELVIRO;

public class GenericTileMap : BaseTileMap
{
	public GenericTileMap(nint renderer, ISoundManager soundManager, int displayWidth, int displayHeight, string baseName)
		: base(renderer, soundManager, displayWidth, displayHeight, baseName)
	{
	}

	public GenericTileMap(nint renderer, ISoundManager soundManager, int displayWidth, int displayHeight, ResourceInfo sheet)
		: base(renderer, soundManager, displayWidth, displayHeight, sheet?.Path ?? string.Empty)
	{
		// The base constructor runs first, so a null sheet reaches it as an empty name before this
		// line throws.
		SheetResource = sheet ?? throw new ArgumentNullException(nameof(sheet));
	}

	protected ResourceInfo SheetResource { get; }

	public override void Initialize()
	{
		// This override always throws; callers must use the overload that takes the map and tile
		// sizes.
		throw new NotImplementedException("Use the parameterized Initialize method!");
	}

	public void Initialize(int mapWidth, int mapHeight, int tileWidth, int tileHeight)
	{
		_tileMapInfo = new BaseTileMapInfo { MapWidth = mapWidth, MapHeight = mapHeight, TileWidth = tileWidth, TileHeight = tileHeight };

		MapWidth = _tileMapInfo.MapWidth;
		MapHeight = _tileMapInfo.MapHeight;
		TileWidth = _tileMapInfo.TileWidth;
		TileHeight = _tileMapInfo.TileHeight;

		// A new list, so layers added before this call are dropped.
		_layerData = new List<LayerData>();
		_currentLayer = 0;

		// SheetResource is set only by the ResourceInfo constructor; otherwise the sheet is the
		// base name plus ".png".
		_spriteSheet = (SheetResource != null) ? new SpriteSheet(_renderer, SheetResource) : new SpriteSheet(_renderer, _baseName + ".png");
		_spriteSheet.Tiles = GenerateTileSet(tileWidth, tileHeight, _spriteSheet.SheetWidth, _spriteSheet.SheetHeight);
	}

	public void AddLayer(LayerData layer)
	{
		_layerData.Add(layer);
	}

	private List<BaseTile> GenerateTileSet(int tileWidth, int tileHeight, int SheetWidth, int SheetHeight)
	{
		var tiles = new List<BaseTile>();
		// Integer division drops partial tiles: a 100x64 sheet with 32x32 tiles gives 3 columns
		// and 2 rows, tiles 0..5 numbered row by row.
		int columns = SheetWidth / tileWidth;
		int rows = SheetHeight / tileHeight;
		int index = 0;

		for (int y = 0; y < rows; y++)
		{
			for (int x = 0; x < columns; x++)
			{
				tiles.Add(new BaseTile
				{
					Index = index++,
					XOffset = x * tileWidth,
					YOffset = y * tileHeight,
					Width = tileWidth,
					Height = tileHeight
				});
			}
		}
		return tiles;
	}

	public static LayerData CreateLayer(int mapWidth, int mapHeight, bool collides = false, string name = null)
	{
		// The array is [height, width], so cells are read as Map[y, x].
		return new LayerData
		{
			Map = new int[mapHeight, mapWidth],
			Collides = collides,
			Name = name
		};
	}

	public static void FillMap(int[,] mapData, int value)
	{
		for (int y = 0; y < mapData.GetLength(0); y++)
		{
			for (int x = 0; x < mapData.GetLength(1); x++)
			{
				mapData[y, x] = value;
			}
		}
	}

	/// <summary>
	/// Generates random cave terrain along the X-axis.
	/// </summary>
	public static LayerData GenerateCaveLayer(
		int width = 1000,
		int height = 34,
		int minCaveHeight = 5,
		int maxCaveHeight = 15,
		float noiseFrequency = 0.05f,
		float initialCeilingHeight = 5f,
		float initialFloorHeight = 5f,
		double obstacleChance = 0.05)
	{
		LayerData layer = CreateLayer(width, height);
		// Unseeded, so obstacle placement differs on every call.
		Random rng = new Random();
		FillMap(layer.Map, NODRAW);

		for (int x = 0; x < width; x++)
		{
			// simple layered noise via sine combinations
			float noise1 = (float)Math.Sin(x * noiseFrequency) * 3f + (float)Math.Sin(x * noiseFrequency * 2f) * 2f;
			// The phase shift and 1.5 multiplier make the floor wave move out of step with the
			// ceiling wave.
			float noise2 = (float)Math.Sin(x * noiseFrequency + 1.57f) * 3f + (float)Math.Sin(x * noiseFrequency * 1.5f + 1.57f) * 2f;

			int ceilingHeight = (int)(initialCeilingHeight + noise1);
			// At x = 0 with defaults: noise1 is 0, so the ceiling is 5; noise2 is just under 5, so
			// 9.99... truncates to 9 and the floor is 34 - 9 = 25. The gap of 20 exceeds 15, so
			// the floor becomes 20.
			int floorHeight = height - (int)(initialFloorHeight + noise2);

			// enforce cave height constraints
			if (floorHeight - ceilingHeight < minCaveHeight)
			{
				floorHeight = ceilingHeight + minCaveHeight;
				// If the minimum gap pushes the floor off the map, the floor is pinned to the last
				// row and the ceiling pulled up to keep the gap.
				if (floorHeight >= height)
				{
					floorHeight = height - 1;
					ceilingHeight = floorHeight - minCaveHeight;
				}
			}
			if (floorHeight - ceilingHeight > maxCaveHeight)
			{
				floorHeight = ceilingHeight + maxCaveHeight;
			}

			// bounds clamp
			ceilingHeight = Math.Min(ceilingHeight, height - 1);
			floorHeight = Math.Max(floorHeight, 0);

			// fill ceiling and floor
			for (int y = 0; y <= ceilingHeight; y++)
				layer.Map[y, x] = 1;
			// Rows from floorHeight to the bottom are filled, so the floor row itself is solid.
			for (int y = floorHeight; y < height; y++)
				layer.Map[y, x] = 1;

			// spawn random obstacle as a block
			if (rng.NextDouble() < obstacleChance && floorHeight - ceilingHeight > 2)
			{
				// The upper bound is exclusive, so the block lands between ceiling+1 and floor-2;
				// the gap test above keeps that range non-empty.
				int blockY = rng.Next(ceilingHeight + 1, floorHeight - 1);
				layer.Map[blockY, x] = 2;
			}
		}

		return layer;
	}
}
