namespace ELVIRO;

/// <summary>Describes one tile in a tile set: which tile it is and its offset into the image.</summary>
public class BaseTile
{
    public int Layer { get; set; }
    /// <summary>The tile's number in the tile set (its position in <see cref="BaseTileLayerInfo.Tiles"/>).</summary>
    public int Index { get; set; }
    public string Name { get; set; }
    /// <summary>Horizontal offset, in pixels, of the tile within the tile set image.</summary>
    public int XOffset { get; set; }
    /// <summary>Vertical offset, in pixels, of the tile within the tile set image.</summary>
    public int YOffset { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}
