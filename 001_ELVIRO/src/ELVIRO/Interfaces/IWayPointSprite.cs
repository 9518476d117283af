namespace ELVIRO.Interfaces
{
    public interface IWayPointSprite
    {
        /// <summary>
        /// The angle of direction.
        /// </summary>
        double CurrentDirection { get; set; }
        float Velocity { get; set; }

        int X { get; }
        float XDir { get; }
        int Y { get; }
        float YDir { get; }

        float LocationX { get; }
        float LocationY { get; }

        /// <summary>
        /// Sets the direction of this sprite
        /// </summary>
        /// <param name="radians">resultand angle of the movement</param>
        /// <param name="immediateTurn">if true, the angle turns immediately versus passively</param>
        void SetDirection(double radians, bool immediateTurn);
        void SetDirection(float dirRadians);

        void SetLocation(float x, float y);
    }
}
