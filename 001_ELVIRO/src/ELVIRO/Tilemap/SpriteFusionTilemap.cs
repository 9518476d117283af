/*
 * Loads a map from a base-name ".map" file and a same-named ".png" sheet. Initialize reads the map
 * info, copies its size into the base fields (square tiles from one tile size), takes the layers
 * from the info and has it cut the sheet into tiles.
 */
using ELVIRO.Interfaces;
using ELVIRO.SpriteFusion;
using SDL2;
using System;

namespace ELVIRO;

public class SpriteFusionTilemap : BaseTileMap, ITileMap
{
	public SpriteFusionTilemap(nint renderer, ISoundManager soundManager, int displayWidth, int displayHeight, string baseName)
		: base(renderer, soundManager, displayWidth, displayHeight, baseName)
	{ }

	public override void Initialize()
	{
		SpriteFusionMapInfo info = SpriteFusionMapInfo.LoadFromFile(_baseName + ".map");
		_tileMapInfo = new BaseTileMapInfo { MapWidth = info.MapWidth, MapHeight = info.MapHeight, TileWidth = info.TileSize, TileHeight = info.TileSize };

		MapWidth = _tileMapInfo.MapWidth;
		MapHeight = _tileMapInfo.MapHeight;
		TileWidth = _tileMapInfo.TileWidth;
		TileHeight = _tileMapInfo.TileHeight;

		_layerData = info.GetMapData();
		_currentLayer = 0;

		_spriteSheet = new SpriteSheet(_renderer, _baseName + ".png");

		// The sheet must be loaded first, because cutting tiles needs its pixel size.
		_spriteSheet.Tiles = info.GetBaseTiles(_spriteSheet.SheetWidth, _spriteSheet.SheetHeight);
	}
}
