/*
 * Holds a tile map's size, tile size and layer list, and reads or writes them as JSON. Load
 * matches property names regardless of case and fills in tiles that lack a size from the map's
 * tile size. Save writes indented JSON under the properties' own names, which Load's
 * case-insensitive matching reads back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ELVIRO;

public class BaseTileMapInfo
{
	public string Name { get; set; }
	public int MapWidth { get; set; }
	public int MapHeight { get; set; }
	public int TileWidth { get; set; }
	public int TileHeight { get; set; }

	public List<BaseTileLayerInfo> Layers { get; set; } = new List<BaseTileLayerInfo>();

	public BaseTileLayerInfo GetLayer(int index)
	{
		// An index outside 0..Count-1 gives null instead of throwing.
		return Layers.ElementAtOrDefault(index);
	}
	public static BaseTileMapInfo Load(string filename)
	{
		string json = File.ReadAllText(filename);
		var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
		var info = JsonSerializer.Deserialize<BaseTileMapInfo>(json, jsonOptions);
		if (info == null)
		{
			throw new InvalidDataException($"The tile map file '{filename}' is empty.");
		}
		// A JSON null for layers would leave the list null; replacing it lets callers walk Layers
		// without a check.
		info.Layers ??= new List<BaseTileLayerInfo>();
		foreach (var layer in info.Layers.Where(l => l != null && l.Tiles != null))
		{
			// Both sides are replaced even if only one is zero: in a 32x32 map a tile read as 8x0
			// becomes 32x32.
			foreach (var tile in layer.Tiles.Where(t => t.Width == 0 || t.Height == 0))
			{
				tile.Width = info.TileWidth;
				tile.Height = info.TileHeight;
			}
		}
		return info;
	}

	public static void Save(string filename, BaseTileMapInfo tileMapInfo)
	{
		var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
		string json = JsonSerializer.Serialize(tileMapInfo, jsonOptions);
		File.WriteAllText(filename, json);
	}
}
