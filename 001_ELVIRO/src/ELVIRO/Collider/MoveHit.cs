using System.Drawing;

namespace ELVIRO
{
    /// <summary>What a move ran into, per axis.</summary>
    public struct MoveHit
    {
        public bool HitX { get; set; }
        public bool HitY { get; set; }
        public Point TileX { get; set; }
        public Point TileY { get; set; }
        public bool Landed { get; set; }
        public bool HitCeiling { get; set; }
    }
}
