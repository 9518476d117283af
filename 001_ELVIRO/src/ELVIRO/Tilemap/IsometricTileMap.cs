using SDL2;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using ELVIRO.Interfaces;

namespace ELVIRO;

/// <summary>
/// An isometric tile map built on the same map-array / layer data as <see cref="GenericTileMap"/>.
/// Each map cell is one diamond of width <c>TileWidth</c> and height <c>TileHeight</c>; only the
/// projection and the coordinate math differ. World coordinates are the unscrolled projected pixels,
/// so <see cref="WorldToTile"/> and <see cref="ScreenToTile"/> are the exact inverse of
/// <see cref="TileToScreen"/>.
/// </summary>
public class IsometricTileMap : GenericTileMap
{
	public IsometricTileMap(nint renderer, ISoundManager soundManager, int displayWidth, int displayHeight, string baseName)
		: base(renderer, soundManager, displayWidth, displayHeight, baseName)
	{
	}

	public IsometricTileMap(nint renderer, ISoundManager soundManager, int displayWidth, int displayHeight, ResourceInfo sheet)
		: base(renderer, soundManager, displayWidth, displayHeight, sheet)
	{
	}

	/// <summary>
	/// Map cell (tileX column, tileY row) -> the screen position of its diamond. +x runs down-right and
	/// +y runs down-left, each step moving half a tile; subtracting the scroll offset pans it on screen.
	/// </summary>
	protected override Point TileToScreen(int tileX, int tileY, int offsetX, int offsetY)
	{
		// Each cell step moves half a tile on both axes, so with 64x32 tiles cell (3,1) at zero
		// offset lands at ((3-1)*32, (3+1)*16) = (64, 64). This is the top-left of the diamond's
		// bounding box.
		int px = (tileX - tileY) * (TileWidth / 2) - offsetX;
		int py = (tileX + tileY) * (TileHeight / 2) - offsetY;
		return new Point(px, py);
	}

	public override Point ScreenToTile(int screenX, int screenY)
	{
		// The one inverse of TileToScreen: undo the screen offset, then undo the diamond projection.
		return InverseTransform(screenX, screenY, MapXOffset, MapYOffset);
	}

	protected override void RenderLayerTiles(LayerData mapLayer, int offsetX, int offsetY)
	{
		// The range comes only from the offset passed in. Rows and columns past the map are
		// already clamped off.
		VisibleTileRange(offsetX, offsetY, out int minX, out int minY, out int maxX, out int maxY);

		// One layer, swept back-to-front over screen-diagonal bands (constant x + y).
		int firstBand = minX + minY;
		int lastBand = maxX + maxY;
		for (int band = firstBand; band <= lastBand; band++)
		{
			// In a band, y = band - x must stay within minY..maxY, so x is limited to
			// band-maxY..band-minY as well as minX..maxX. With x 0..3, y 0..2 and band 4, x runs
			// 2..3.
			int xFrom = Math.Max(minX, band - maxY);
			int xTo = Math.Min(maxX, band - minY);
			for (int x = xFrom; x <= xTo; x++)
			{
				int y = band - x;
				int tile = GetFrameFromMap(mapLayer.Map, x, y);
				if (tile == NODRAW)
					continue;
				Point screen = TileToScreen(x, y, offsetX, offsetY);
				int drawnTile = GetDrawnTile(tile);
				Point p = ArtDrawPosition(screen, drawnTile);
				_spriteSheet.Draw(p.X, p.Y, drawnTile);
			}
		}
	}

	protected override void RenderInternal(nint renderer, int renderX, int renderY)
	{
		if (AutoCenter)
		{
			// Runs before anything below reads MapXOffset/MapYOffset this frame.
			ProcessAutoCenter();
		}

		// 1. Backgrounds, drawn before the tiles.
		foreach (ParallaxLayer background in Backgrounds)
		{
			background.Draw(MapXOffset, MapYOffset, DisplayWidth, DisplayHeight);
		}

		// This window is the starting point. Each visible layer's window is merged into it below,
		// so the band sweep covers every layer and not just the base offset.
		VisibleTileRange(MapXOffset, MapYOffset, out int minX, out int minY, out int maxX, out int maxY);

		// The visible layers, resolved once per frame, each with the cells its own offset puts on screen.
		var drawLayers = new List<LayerData>();
		var drawScrolled = new List<Point>();
		var drawRanges = new List<Rectangle>();
		foreach (LayerData layerData in _layerData)
		{
			if (!layerData.Visible) continue;
			drawLayers.Add(layerData);
			// A layer with its own scroll factor sits at a different offset, so it gets its own
			// visible window. That window is used in both the flat pass and the band pass.
			drawScrolled.Add(new Point(ScrolledOffset(MapXOffset, layerData.ScrollFactorX), ScrolledOffset(MapYOffset, layerData.ScrollFactorY)));
			VisibleTileRange(drawScrolled[^1].X, drawScrolled[^1].Y, out int layerMinX, out int layerMinY, out int layerMaxX, out int layerMaxY);
			drawRanges.Add(Rectangle.FromLTRB(layerMinX, layerMinY, layerMaxX, layerMaxY));
			minX = Math.Min(minX, layerMinX);
			minY = Math.Min(minY, layerMinY);
			maxX = Math.Max(maxX, layerMaxX);
			maxY = Math.Max(maxY, layerMaxY);
		}

		// 2. Flat tiles of every visible layer, layer by layer.
		for (int i = 0; i < drawLayers.Count; i++)
		{
			var layerData = drawLayers[i];
			int scrolledOffsetX = drawScrolled[i].X;
			int scrolledOffsetY = drawScrolled[i].Y;
			Rectangle range = drawRanges[i];
			for (int y = range.Top; y <= range.Bottom; y++)
			{
				for (int x = range.Left; x <= range.Right; x++)
				{
					int tile = GetFrameFromMap(layerData.Map, x, y);
					if (tile == NODRAW)
						continue;
					int drawnTile = GetDrawnTile(tile);
					// Tall art is left for the band sweep so it can overlap objects in depth
					// order. Flat tiles are all drawn first, under everything.
					if (IsTallTile(drawnTile))
						continue;

					Point screen = TileToScreen(x, y, scrolledOffsetX, scrolledOffsetY);
					_spriteSheet.Draw(screen.X, screen.Y, drawnTile);
				}
			}
		}

		// 3. Visible world objects, grouped by the band of the cell under their centre.
		var objectsByBand = new Dictionary<int, List<BaseTileMapObject>>();
		foreach (BaseTileMapObject mapObject in _mapObjects)
		{
			Rectangle bounds = mapObject.Sprite.GetBoundingBox();
			// Bounds are in world pixels and are shifted by the map's own offset, not a layer's
			// scrolled offset.
			bounds.Offset(-MapXOffset, -MapYOffset);
			mapObject.Visible = IsRectangleOnScreen(bounds);
			if (!mapObject.Visible)
				continue;

			// The centre's cell is not clamped to the map, so an object beyond the map edge can
			// get a band outside the swept range. With 64x32 tiles, a centre at (96, 80) is cell
			// (3,1), band 4.
			Point centre = new Point(mapObject.X + mapObject.Sprite.Width / 2, mapObject.Y + mapObject.Sprite.Height / 2);
			Point cell = WorldToTile(centre.X, centre.Y);
			int objectBand = cell.X + cell.Y;
			// Within a band, objects keep the order they have in _mapObjects.
			if (!objectsByBand.TryGetValue(objectBand, out List<BaseTileMapObject> bandList))
			{
				bandList = new List<BaseTileMapObject>();
				objectsByBand[objectBand] = bandList;
			}
			bandList.Add(mapObject);
		}

		// 4. Back-to-front sweep over screen-diagonal bands: the tall art of each band, then the
		//    objects standing in it, so nearer art and objects are drawn on top.
		int firstBand = minX + minY;
		int lastBand = maxX + maxY;
		for (int band = firstBand; band <= lastBand; band++)
		{
			for (int i = 0; i < drawLayers.Count; i++)
			{
				var layerData = drawLayers[i];
				var scrolled = drawScrolled[i];
				Rectangle range = drawRanges[i];
				// The band is clipped to this layer's own window. When the band misses that
				// window, xFrom > xTo and nothing is drawn.
				int xFrom = Math.Max(range.Left, band - range.Bottom);
				int xTo = Math.Min(range.Right, band - range.Top);
				for (int x = xFrom; x <= xTo; x++)
				{
					int y = band - x;
					int tile = GetFrameFromMap(layerData.Map, x, y);
					if (tile == NODRAW)
						continue;
					int drawnTile = GetDrawnTile(tile);
					if (!IsTallTile(drawnTile))
						continue;

					Point screen = TileToScreen(x, y, scrolled.X, scrolled.Y);
					Point p = ArtDrawPosition(screen, drawnTile);
					_spriteSheet.Draw(p.X, p.Y, drawnTile);
				}
			}

			// Objects come after every layer's tall art of the same band, so on a tie the object
			// is on top.
			if (objectsByBand.TryGetValue(band, out List<BaseTileMapObject> bandObjects))
			{
				foreach (BaseTileMapObject mapObject in bandObjects)
				{
					RenderWorldObject(mapObject);
				}
			}
		}

		// Objects outside the swept bands are still drawn, last.
		foreach (KeyValuePair<int, List<BaseTileMapObject>> entry in objectsByBand)
		{
			// These are drawn after the whole sweep, so they land on top of all tiles.
			if (entry.Key < firstBand || entry.Key > lastBand)
			{
				foreach (BaseTileMapObject mapObject in entry.Value)
				{
					RenderWorldObject(mapObject);
				}
			}
		}
	}

	/// <summary>
	/// False with no sprite sheet or no rect for the tile. Any height other than TileHeight counts,
	/// shorter as well as taller.
	/// </summary>
	private bool IsTallTile(int drawnTile)
	{
		return _spriteSheet != null &&
			_spriteSheet.TryGetTileRect(drawnTile, out _, out _, out _, out int height) &&
			height != TileHeight;
	}

	/// <summary>
	/// The (<c>minX</c>..<c>maxX</c> columns) x (<c>minY</c>..<c>maxY</c> rows) tile window the
	/// screen can show: the four screen corners inverted, one cell of slack on every side and extra
	/// cells on the far sides for art that rises above its cell, clamped to the map.
	/// </summary>
	private void VisibleTileRange(int offsetX, int offsetY, out int minX, out int minY, out int maxX, out int maxY)
	{
		Point topLeft = InverseTransform(0, 0, offsetX, offsetY);
		Point topRight = InverseTransform(DisplayWidth, 0, offsetX, offsetY);
		Point bottomLeft = InverseTransform(0, DisplayHeight, offsetX, offsetY);
		Point bottomRight = InverseTransform(DisplayWidth, DisplayHeight, offsetX, offsetY);
		// Cells below the bottom edge (larger x and y) can have art rising into view. So only the
		// max sides get the extra cells.
		int overhang = 2 * OverhangMarginRows;
		// One cell of slack on each side, because a corner pixel floors to a single cell while its
		// edge can cut through neighbouring diamonds.
		minX = Math.Min(Math.Min(topLeft.X, topRight.X), Math.Min(bottomLeft.X, bottomRight.X)) - 1;
		maxX = Math.Max(Math.Max(topLeft.X, topRight.X), Math.Max(bottomLeft.X, bottomRight.X)) + 1 + overhang;
		minY = Math.Min(Math.Min(topLeft.Y, topRight.Y), Math.Min(bottomLeft.Y, bottomRight.Y)) - 1;
		maxY = Math.Max(Math.Max(topLeft.Y, topRight.Y), Math.Max(bottomLeft.Y, bottomRight.Y)) + 1 + overhang;
		// Clamping can leave min > max when the view is off the map. The loops over the range then
		// simply do not run.
		minX = Math.Max(minX, 0);
		minY = Math.Max(minY, 0);
		maxX = Math.Min(maxX, MapWidth - 1);
		maxY = Math.Min(maxY, MapHeight - 1);
	}

	// Scroll limits: the projected extent of the whole diamond-shaped map.
	public override int MinScrollX => -(MapHeight - 1) * (TileWidth / 2);
	public override int MinScrollY => 0;

	/// <summary>
	/// The right-most diamond is cell (MapWidth-1, 0), plus one tile of width for its art. The Max
	/// keeps the limit at or above MinScrollX when the map is narrower than the display.
	/// </summary>
	public override int MaxScrollX => Math.Max(MinScrollX, (MapWidth - 1) * (TileWidth / 2) + TileWidth - DisplayWidth);
	/// <summary>
	/// The lowest diamond is cell (MapWidth-1, MapHeight-1) at y = (MapWidth+MapHeight-2)*halfH,
	/// plus one tile height.
	/// </summary>
	public override int MaxScrollY => Math.Max(MinScrollY, (MapWidth + MapHeight - 2) * (TileHeight / 2) + TileHeight - DisplayHeight);

	/// <summary>
	/// Un-scrolled world pixel -> the map cell whose diamond contains it, via
	/// <see cref="InverseTransform"/>.
	/// </summary>
	protected override Point WorldToTile(int worldX, int worldY)
	{
		// Zero offsets make this a pure world-pixel lookup. The result is not clamped to the map.
		return InverseTransform(worldX, worldY, 0, 0);
	}

	/// <summary>
	/// The inclusive (tileX, tileY) box of map cells a world rectangle's corners fall in, or false if
	/// the rectangle is empty. Each corner is inverted through <see cref="InverseTransform"/> and the
	/// per-axis extremes are taken.
	/// </summary>
	protected override bool TileRange(Rectangle worldRect, out int left, out int top, out int right, out int bottom)
	{
		left = top = right = bottom = 0;
		// An empty rectangle reports false with all four outputs at 0.
		if (worldRect.Width <= 0 || worldRect.Height <= 0)
			return false;

		Point a = InverseTransform(worldRect.Left, worldRect.Top, 0, 0);
		// Right and Bottom are exclusive, so the last pixel inside is Right-1 / Bottom-1. Using
		// Right would pull in the next cell. The box is not clamped and can go negative.
		Point b = InverseTransform(worldRect.Right - 1, worldRect.Top, 0, 0);
		Point c = InverseTransform(worldRect.Left, worldRect.Bottom - 1, 0, 0);
		Point d = InverseTransform(worldRect.Right - 1, worldRect.Bottom - 1, 0, 0);
		left = Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X));
		right = Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X));
		top = Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y));
		bottom = Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y));
		return true;
	}

	/// <summary>
	/// Moves a rectangle pixel by pixel along one screen axis until it has moved <paramref name="d"/>
	/// pixels or the next step would overlap a solid cell, which is reported in <paramref name="hitTile"/>.
	/// </summary>
	protected override Rectangle MoveAlongAxis(Rectangle r, int d, bool horizontal, bool dropThrough, out bool hit, out Point hitTile)
	{
		hit = false;
		hitTile = default;
		// Zero distance returns r unchanged with hit false.
		if (d == 0) return r;
		int step = d > 0 ? 1 : -1;
		Rectangle moved = r;
		// The loop runs |d| steps in the sign of d. The returned rectangle is the last position
		// that did not overlap anything solid.
		for (int i = 0; i != d; i += step)
		{
			Rectangle next = horizontal ? new Rectangle(moved.X + step, moved.Y, moved.Width, moved.Height) : new Rectangle(moved.X, moved.Y + step, moved.Width, moved.Height);
			if (IsSolid(next))
			{
				hit = true;
				var cells = GetSolidTiles(next);
				// If no solid cell is listed, the cell under the blocked rectangle's centre is
				// reported instead.
				hitTile = cells.Count > 0 ? cells[0] : WorldToTile(next.X + next.Width / 2, next.Y + next.Height / 2);
				break;
			}
			moved = next;
		}
		return moved;
	}

	/// <summary>
	/// The inverse of <see cref="TileToScreen"/>: undo the screen offset, then map the diamond
	/// coordinates back to a cell. Flooring keeps every pixel inside a diamond on that diamond's cell.
	/// </summary>
	private Point InverseTransform(int screenX, int screenY, int offsetX, int offsetY)
	{
		double halfW = TileWidth / 2.0, halfH = TileHeight / 2.0;
		// Example with 64x32 tiles: the centre of cell (3,1) is (96, 80). That gives unscrolledX
		// 64, a = 2, c = 5, so x = floor(3.5) = 3 and y = floor(1.5) = 1.
		double unscrolledX = screenX + offsetX - halfW; // a diamond's top corner is half a tile right of its cell's point
		double unscrolledY = screenY + offsetY;
		// Undo the diamond rotation to get the cell directions.
		double a = unscrolledX / halfW; // x - y
		double c = unscrolledY / halfH; // x + y
		// Math.Floor rather than a cast: pixels left of or above the map give negative cells
		// instead of folding onto cell 0.
		int x = (int)Math.Floor((a + c) / 2.0);
		int y = (int)Math.Floor((c - a) / 2.0);
		return new Point(x, y);
	}
}
