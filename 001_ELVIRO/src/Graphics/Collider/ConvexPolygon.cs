using System;

namespace ELVIRO
{
    /// <summary>
    /// A convex polygon with a position, rotation and scale, used as a collision shape.
    /// </summary>
    public sealed class ConvexPolygon
    {
        private int _count;

        // Transformed vertex cache, rebuilt whenever a transformation changes.
        private float[] _vx = new float[8];
        private float[] _vy = new float[8];
        private float[] _tx = new float[8];
        private float[] _ty = new float[8];
        private float _x;
        private float _y;
        private double _rotation;          // radians
        private float _scale = 1f;
        private float _minX;
        private float _minY;
        private float _maxX;
        private float _maxY;
        private float _winding;            // +1 for counterclockwise vertices, -1 for clockwise
        private bool _dirty = true;

        /// <summary>Number of vertices in the polygon.</summary>
        public int VertexCount
        {
            get { return _count; }
        }

        public float X
        {
            get { return _x; }
            set { if (_x != value) { _x = value; _dirty = true; } }
        }

        public float Y
        {
            get { return _y; }
            set { if (_y != value) { _y = value; _dirty = true; } }
        }

        /// <summary>Clockwise rotation in radians.</summary>
        public double Rotation
        {
            get { return _rotation; }
            set { if (_rotation != value) { _rotation = value; _dirty = true; } }
        }

        /// <summary>Clockwise rotation in degrees.</summary>
        public double RotationDegrees
        {
            get { return _rotation * 180.0 / Math.PI; }
            set { Rotation = value * Math.PI / 180.0; }
        }

        public float Scale
        {
            get { return _scale; }
            set { if (_scale != value) { _scale = value; _dirty = true; } }
        }

        #region Construction

        /// <summary>Creates an empty polygon.</summary>
        public ConvexPolygon() { }

        /// <summary>Creates a rectangle centered on the origin.</summary>
        public static ConvexPolygon CreateRectangle(float width, float height)
        {
            float halfW = width * 0.5f;
            float halfH = height * 0.5f;
            var poly = new ConvexPolygon();
            poly.AddVertex(-halfW, -halfH);
            poly.AddVertex(halfW, -halfH);
            poly.AddVertex(halfW, halfH);
            poly.AddVertex(-halfW, halfH);
            return poly;
        }

        /// <summary>Creates a regular polygon centered on the origin.</summary>
        public static ConvexPolygon CreateRegular(int sides, float radius, double startAngleRadians = 0)
        {
            if (sides < 3) throw new ArgumentOutOfRangeException(nameof(sides), "A polygon needs at least 3 sides.");
            var poly = new ConvexPolygon();
            for (int i = 0; i < sides; i++)
            {
                double a = startAngleRadians + 2.0 * Math.PI * i / sides;
                poly.AddVertex((float)(Math.Cos(a) * radius), (float)(Math.Sin(a) * radius));
            }
            return poly;
        }

        #endregion

        #region Vertices

        /// <summary>Adds a vertex, in order, in local coordinates.</summary>
        public void AddVertex(float x, float y)
        {
            if (_count == _vx.Length) Grow();
            _vx[_count] = x;
            _vy[_count] = y;
            _count++;
            _dirty = true;
        }

        /// <summary>Removes all vertices.</summary>
        public void Clear()
        {
            _count = 0;
            _dirty = true;
        }

        /// <summary>Offsets every vertex so the polygon is centered on its centroid.</summary>
        public void CenterVertices()
        {
            if (_count == 0) return;
            double sx = 0, sy = 0;
            for (int i = 0; i < _count; i++) { sx += _vx[i]; sy += _vy[i]; }
            float cx = (float)(sx / _count), cy = (float)(sy / _count);
            for (int i = 0; i < _count; i++) { _vx[i] -= cx; _vy[i] -= cy; }
            _dirty = true;
        }

        private void Grow()
        {
            int n = _vx.Length * 2;
            Array.Resize(ref _vx, n);
            Array.Resize(ref _vy, n);
            Array.Resize(ref _tx, n);
            Array.Resize(ref _ty, n);
        }

        #endregion

        #region Transformations

        /// <summary>Sets the position in one call.</summary>
        public void SetLocation(float x, float y)
        {
            if (_x != x || _y != y)
            {
                _x = x;
                _y = y;
                _dirty = true;
            }
        }

        public void RotateRadians(double angleRadians)
        {
            Rotation = angleRadians;
        }

        public void RotateDegrees(double angleDegrees)
        {
            RotationDegrees = angleDegrees;
        }

        public void SetScale(float scale)
        {
            Scale = scale;
        }

        /// <summary>Sets position and angle in one call. Angle is clockwise, in degrees.</summary>
        public void SetTransform(float x, float y, double angleDegrees)
        {
            SetLocation(x, y);
            RotationDegrees = angleDegrees;
        }

        /// <summary>Sets position, angle and scale in one call. Angle is clockwise, in degrees.</summary>
        public void SetTransform(float x, float y, double angleDegrees, float scale)
        {
            SetLocation(x, y);
            RotationDegrees = angleDegrees;
            Scale = scale;
        }

        /// <summary>
        /// Applies any pending transformations immediately. Collision and bounds calls
        /// already do this on demand, so needing it is unusual.
        /// </summary>
        public void ApplyTransformation()
        {
            EnsureTransformed();
        }

        private void EnsureTransformed()
        {
            if (!_dirty) return;

            double sin = Math.Sin(_rotation);
            double cos = Math.Cos(_rotation);

            // Snap angles that are within floating point error of a right angle, so
            // multiples of 90 degrees stay exact and rectangles stay rectangular.
            if (Math.Abs(sin) < 1e-12) { sin = 0; cos = cos < 0 ? -1 : 1; }
            else if (Math.Abs(cos) < 1e-12) { cos = 0; sin = sin < 0 ? -1 : 1; }

            double s = _scale;
            for (int i = 0; i < _count; i++)
            {
                double x = _vx[i], y = _vy[i];
                _tx[i] = (float)((x * cos - y * sin) * s + _x);
                _ty[i] = (float)((x * sin + y * cos) * s + _y);
            }

            if (_count > 0)
            {
                float minX = _tx[0], maxX = _tx[0], minY = _ty[0], maxY = _ty[0];
                for (int i = 1; i < _count; i++)
                {
                    if (_tx[i] < minX) minX = _tx[i];
                    if (_tx[i] > maxX) maxX = _tx[i];
                    if (_ty[i] < minY) minY = _ty[i];
                    if (_ty[i] > maxY) maxY = _ty[i];
                }
                _minX = minX; _maxX = maxX; _minY = minY; _maxY = maxY;
            }
            else
            {
                _minX = _maxX = _minY = _maxY = 0;
            }

            // Sign of the polygon's area. Positive means counterclockwise in a y-up
            // frame, which is clockwise in screen coordinates (y down).
            double area2 = 0;
            for (int i = 1; i < _count - 1; i++)
            {
                area2 += (_tx[i] - _tx[0]) * (_ty[i + 1] - _ty[0])
                       - (_tx[i + 1] - _tx[0]) * (_ty[i] - _ty[0]);
            }
            _winding = area2 > 0 ? 1f : (area2 < 0 ? -1f : 0f);

            _dirty = false;
        }

        #endregion

        #region Queries

        public void GetVertex(int index, out float x, out float y)
        {
            if (index < 0 || index >= _count) throw new ArgumentOutOfRangeException(nameof(index));
            EnsureTransformed();
            x = _tx[index];
            y = _ty[index];
        }

        public void GetBounds(out float minX, out float minY, out float maxX, out float maxY)
        {
            EnsureTransformed();
            minX = _minX; minY = _minY; maxX = _maxX; maxY = _maxY;
        }

        /// <summary>
        /// Whether the point lies inside or on the boundary of a convex polygon.
        /// </summary>
        public bool Contains(float x, float y)
        {
            if (_count < 3) return false;
            EnsureTransformed();

            if (x < _minX || x > _maxX || y < _minY || y > _maxY) return false;

            bool hasPositive = false, hasNegative = false;
            for (int i = 0; i < _count; i++)
            {
                int j = i + 1 == _count ? 0 : i + 1;
                // Cross product of (edge) with (point - vertex i), in screen
                // coordinates: positive means the point is right of the edge.
                float cross = (_tx[j] - _tx[i]) * (y - _ty[i])
                            - (_ty[j] - _ty[i]) * (x - _tx[i]);
                if (cross > 0) hasPositive = true;
                else if (cross < 0) hasNegative = true;

                // An orientation-neutral convex test: outside as soon as the point is
                // strictly on opposite sides of two edges.
                if (hasPositive && hasNegative) return false;
            }
            return true;
        }

        /// <summary>
        /// Whether every interior angle is at or under 180 degrees, so the polygon has
        /// no concave corner. Degenerate polygons with fewer than 3 vertices are not convex.
        /// </summary>
        public bool IsConvex()
        {
            if (_count < 3) return false;

            // A convex polygon's corners all turn the same way, and the turns have to
            // add up to a single full circle, not two or more laps of one.
            double total = 0;
            int turnSign = 0; // 0 until a corner turns
            for (int i = 0; i < _count; i++)
            {
                int j = (i + 1) % _count;
                int k = (i + 2) % _count;
                double ax = _vx[j] - _vx[i], ay = _vy[j] - _vy[i];
                double bx = _vx[k] - _vx[j], by = _vy[k] - _vy[j];
                double cross = ax * by - ay * bx;
                double dot = ax * bx + ay * by;
                if (cross == 0 && dot == 0) continue; // repeated vertices contribute no turn
                if (cross != 0)
                {
                    int s = cross > 0 ? 1 : -1;
                    if (turnSign == 0) turnSign = s;
                    else if (s != turnSign) return false; // both ways round is a concave spot
                }
                total += Math.Atan2(cross, dot);
            }
            return turnSign != 0 && Math.Abs(Math.Abs(total) - 2.0 * Math.PI) < 1e-6;
        }

        /// <summary>
        /// Whether this polygon and another overlap, using the separating axis theorem:
        /// if any edge of either polygon separates them, they do not touch; if none does,
        /// they overlap. Works for convex polygons only.
        /// </summary>
        public bool IsColliding(ConvexPolygon other)
        {
            if (other == null || _count < 3 || other._count < 3) return false;

            EnsureTransformed();
            other.EnsureTransformed();

            // A polygon with no interior winding (fewer than 3 distinct vertices)
            // cannot collide meaningfully.
            if (_winding == 0 || other._winding == 0) return false;

            // Cheap rejection: non-overlapping bounding boxes mean no overlap at all.
            if (_maxX < other._minX || other._maxX < _minX ||
                _maxY < other._minY || other._maxY < _minY)
                return false;

            return !IsSeparatedByEdgeOf(this, other) && !IsSeparatedByEdgeOf(other, this);
        }

        // Tests every edge of `a` (in `a`'s winding order) against `b`: if all of `b`'s
        // vertices lie strictly on the outer side of that edge, the two polygons do
        // not overlap and that edge is a separating axis.
        private static bool IsSeparatedByEdgeOf(ConvexPolygon a, ConvexPolygon b)
        {
            int n = a._count;
            int m = b._count;
            float w = a._winding;
            for (int i = 0; i < n; i++)
            {
                int j = i + 1 == n ? 0 : i + 1;
                float x = a._tx[i], y = a._ty[i];
                float nx = w * (a._ty[j] - y);
                float ny = -w * (a._tx[j] - x);
                bool allOutside = true;
                for (int k = 0; k < m; k++)
                {
                    // On the edge's line or inside it: this edge does not separate.
                    if (nx * (b._tx[k] - x) + ny * (b._ty[k] - y) <= 0f)
                    {
                        allOutside = false;
                        break;
                    }
                }
                if (allOutside) return true;
            }
            return false;
        }
        #endregion
        #region Drawing

        private SDL2.SDL.SDL_Point[] _drawBuffer;

        /// <summary>Draws the outline in white.</summary>
        public void Draw(IntPtr renderer)
        {
            Draw(renderer, 255, 255, 255, 255);
        }
        #endregion

        /// <summary>
        /// Draws the outline in a given color. Vertices are rounded to whole pixels so
        /// the outline stays sharp.
        /// </summary>
        public void Draw(IntPtr renderer, byte r, byte g, byte b, byte a = 255)
        {
            if (_count < 2) return;
            EnsureTransformed();

            if (_drawBuffer == null || _drawBuffer.Length < _count + 1)
                _drawBuffer = new SDL2.SDL.SDL_Point[_tx.Length + 1];

            for (int i = 0; i < _count; i++)
            {
                _drawBuffer[i].x = (int)Math.Floor(_tx[i] + 0.5f);
                _drawBuffer[i].y = (int)Math.Floor(_ty[i] + 0.5f);
            }
            _drawBuffer[_count] = _drawBuffer[0];

            SDL2.SDL.SDL_GetRenderDrawColor(renderer, out byte prevR, out byte prevG,
                                      out byte prevB, out byte prevA);
            SDL2.SDL.SDL_SetRenderDrawColor(renderer, r, g, b, a);
            SDL2.SDL.SDL_RenderDrawLines(renderer, _drawBuffer, _count + 1);
            SDL2.SDL.SDL_SetRenderDrawColor(renderer, prevR, prevG, prevB, prevA);
        }
    }
}
