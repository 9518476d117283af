using System;
using System.Collections.Generic;
using SDL2;

namespace ELVIRO.Graphics3D;

/// <summary>A 3D shape: points, triangles that refer to them, and how to dress them.</summary>
/// <remarks>
///   Every shape is a list of <see cref="Vertices"/> (points) and <see cref="Indices"/>
///   (groups of three that take three points to form a triangle).
/// </remarks>
public sealed class Mesh
{
    /// <param name="vertices">The points.</param>
    /// <param name="indices">The points' numbers, three per triangle.</param>
    public Mesh(Vec3[] vertices, int[] indices)
    {
        if (vertices == null) throw new ArgumentNullException(nameof(vertices));
        if (indices == null) throw new ArgumentNullException(nameof(indices));
        if (indices.Length % 3 != 0)
            throw new ArgumentException("The index count must be a multiple of 3.", nameof(indices));
        foreach (int i in indices)
            if (i < 0 || i >= vertices.Length)
                throw new ArgumentException($"Index {i} is outside the {vertices.Length} vertices.", nameof(indices));
        Vertices = vertices;
        Indices = indices;
    }

    /// <summary>The points.</summary>
    public Vec3[] Vertices { get; private set; }

    /// <summary>The points' numbers, three per triangle.</summary>
    public int[] Indices { get; private set; }

    /// <summary>One colour per triangle (null: none).</summary>
    public SDL.SDL_Color[] TriangleColors { get; set; }

    private Vec2[] _cornerUVs;

    /// <summary>Where each corner of each triangle falls in the picture (null: none).
    /// One per index, three to a triangle.</summary>
    public Vec2[] CornerUVs
    {
        get => _cornerUVs;
        set
        {
            if (value != null && value.Length != Indices.Length)
                throw new ArgumentException(
                    $"CornerUVs needs one entry per index ({Indices.Length}), not {value.Length}.");
            _cornerUVs = value;
        }
    }

    /// <summary>The picture the shape is dressed in (zero: none).</summary>
    public nint Texture { get; set; }

    /// <summary>True: a triangle's back is drawn too.</summary>
    public bool DoubleSided { get; set; }

    /// <summary>The number of triangles.</summary>
    public int TriangleCount => Indices.Length / 3;

    private float _radius = -1f;

    /// <summary>The longest distance from the shape's starting point to one of its
    /// points. Calculated once when first wanted.</summary>
    /// <remarks>
    ///   <see cref="Transform"/> and <see cref="FitToSize"/> move every corner and
    ///   therefore reset it.
    /// </remarks>
    public float Radius
    {
        get
        {
            if (_radius < 0f)
            {
                float max = 0f;
                foreach (Vec3 v in Vertices)
                    max = Math.Max(max, v.LengthSquared);
                _radius = (float)Math.Sqrt(max);
            }
            return _radius;
        }
    }

    /// <summary>The volume the shape encloses, negative when its triangles run the
    /// wrong way round.</summary>
    /// <remarks>It is calculated on each call, so do not call this often.</remarks>
    public float SignedVolume()
    {
        double volume = 0;
        for (int i = 0; i < Indices.Length; i += 3)
            volume += Vec3.Dot(Vertices[Indices[i]],
                               Vec3.Cross(Vertices[Indices[i + 1]], Vertices[Indices[i + 2]])) / 6.0;
        return (float)volume;
    }

    /// <summary>Moves and resizes the shape so it is centred on its starting point
    /// and its biggest dimension is <paramref name="size"/>.</summary>
    /// <remarks>The shape is changed and returned.</remarks>
    /// <param name="size">The biggest dimension wanted (zero or less: only centred).</param>
    public Mesh FitToSize(float size)
    {
        if (Vertices.Length == 0) return this;
        Vec3 lo = Vertices[0], hi = Vertices[0];
        foreach (Vec3 v in Vertices)
        {
            lo = new Vec3(Math.Min(lo.X, v.X), Math.Min(lo.Y, v.Y), Math.Min(lo.Z, v.Z));
            hi = new Vec3(Math.Max(hi.X, v.X), Math.Max(hi.Y, v.Y), Math.Max(hi.Z, v.Z));
        }
        Vec3 centre = (lo + hi) / 2f;
        Vec3 extent = hi - lo;
        float biggest = Math.Max(extent.X, Math.Max(extent.Y, extent.Z));
        float factor = size > 0f && biggest > 1e-9f ? size / biggest : 1f;
        for (int i = 0; i < Vertices.Length; i++)
            Vertices[i] = (Vertices[i] - centre) * factor;
        _radius = -1f;
        return this;
    }

    /// <summary>Moves, turns and scales all the points by a matrix.</summary>
    public Mesh Transform(Mat4 matrix)
    {
        for (int i = 0; i < Vertices.Length; i++)
            Vertices[i] = matrix.TransformPoint(Vertices[i]);
        _radius = -1f;
        return this;
    }

    /// <summary>Fewer triangles, as cheaply as this class can: points that fall in
    /// the same small cube of space become one (made by averaging), and any
    /// triangle that then comes out with no width is dropped.</summary>
    /// <remarks>
    ///   Useful on otherwise too-heavy shapes. Does not change this shape, and keeps
    ///   every remaining triangle's colour and picture corners.
    /// </remarks>
    /// <param name="cellsAlongLongestSide">How many cells the longest side of the
    /// shape's bounding box is split into. Bigger: closer to the shape as it is now.</param>
    public Mesh Decimate(int cellsAlongLongestSide)
    {
        if (cellsAlongLongestSide < 1)
            throw new ArgumentOutOfRangeException(nameof(cellsAlongLongestSide));
        if (Vertices.Length == 0) return this;

        Vec3 lo = Vertices[0], hi = Vertices[0];
        foreach (Vec3 v in Vertices)
        {
            lo = new Vec3(Math.Min(lo.X, v.X), Math.Min(lo.Y, v.Y), Math.Min(lo.Z, v.Z));
            hi = new Vec3(Math.Max(hi.X, v.X), Math.Max(hi.Y, v.Y), Math.Max(hi.Z, v.Z));
        }
        Vec3 extent = hi - lo;
        float longest = Math.Max(extent.X, Math.Max(extent.Y, extent.Z));
        if (longest < 1e-9f) return this; // All the points lie in one place already.
        float cell = longest / cellsAlongLongestSide;

        var cellOf = new Dictionary<long, int>();
        var sum = new List<Vec3>();
        var count = new List<int>();
        var newIndex = new int[Vertices.Length];
        for (int i = 0; i < Vertices.Length; i++)
        {
            Vec3 p = Vertices[i] - lo;
            long key = ((long)(p.X / cell) * 2097152L + (long)(p.Y / cell)) * 2097152L + (long)(p.Z / cell);
            if (!cellOf.TryGetValue(key, out int ni))
            {
                ni = sum.Count;
                cellOf[key] = ni;
                sum.Add(Vec3.Zero);
                count.Add(0);
            }
            sum[ni] += Vertices[i];
            count[ni]++;
            newIndex[i] = ni;
        }
        var vertices = new Vec3[sum.Count];
        for (int i = 0; i < vertices.Length; i++)
            vertices[i] = sum[i] / count[i];

        var indices = new List<int>();
        var uvs = _cornerUVs != null ? new List<Vec2>() : null;
        var colors = TriangleColors != null ? new List<SDL.SDL_Color>() : null;
        for (int t = 0; t < TriangleCount; t++)
        {
            int a = newIndex[Indices[t * 3]];
            int b = newIndex[Indices[t * 3 + 1]];
            int c = newIndex[Indices[t * 3 + 2]];
            if (a == b || b == c || a == c) continue; // No width left
            indices.Add(a);
            indices.Add(b);
            indices.Add(c);
            if (uvs != null)
            {
                uvs.Add(_cornerUVs[t * 3]);
                uvs.Add(_cornerUVs[t * 3 + 1]);
                uvs.Add(_cornerUVs[t * 3 + 2]);
            }
            colors?.Add(TriangleColors[t]);
        }

        var result = new Mesh(vertices, indices.ToArray());
        if (uvs != null) result.CornerUVs = uvs.ToArray();
        if (colors != null) result.TriangleColors = colors.ToArray();
        result.Texture = Texture;
        result.DoubleSided = DoubleSided;
        return result;
    }

    /// <summary>Turns every triangle around, for building a shape from corners that
    /// come out in the wrong order.</summary>
    public void FlipWinding()
    {
        for (int i = 0; i < Indices.Length; i += 3)
        {
            int tmp = Indices[i + 1];
            Indices[i + 1] = Indices[i + 2];
            Indices[i + 2] = tmp;
            if (_cornerUVs != null)
            {
                Vec2 temp = _cornerUVs[i + 1];
                _cornerUVs[i + 1] = _cornerUVs[i + 2];
                _cornerUVs[i + 2] = temp;
            }
        }
    }

    /// <summary>Colours every triangle the same, and returns the shape.</summary>
    public Mesh Colorize(SDL.SDL_Color color) => ColorByTriangle(i => color);

    /// <summary>Gives every run of consecutive triangles one of the colours,
    /// repeating them if there are more runs than colours.</summary>
    public Mesh ColorByGroup(int groupSize, params SDL.SDL_Color[] colors)
    {
        if (groupSize < 1) throw new ArgumentOutOfRangeException(nameof(groupSize));
        if (colors == null || colors.Length == 0)
            throw new ArgumentException("At least one colour is needed.", nameof(colors));
        return ColorByTriangle(i => colors[(i / groupSize) % colors.Length]);
    }

    /// <summary>Colours each triangle by a function of its index, and returns the shape.</summary>
    public Mesh ColorByTriangle(Func<int, SDL.SDL_Color> colorOf)
    {
        var colors = new SDL.SDL_Color[TriangleCount];
        for (int t = 0; t < colors.Length; t++)
            colors[t] = colorOf(t);
        TriangleColors = colors;
        return this;
    }

    // Picture corners shared by the shapes below.
    private static readonly Vec2 BL = new Vec2(0f, 1f), BR = new Vec2(1f, 1f),
                                 TR = new Vec2(1f, 0f), TL = new Vec2(0f, 0f);

    /// <summary>Accumulates triangles (three points and each corner's place in the
    /// picture) over a shape's list of points.</summary>
    private sealed class Builder
    {
        private readonly Vec3[] _vertices;
        private readonly List<int> _indices = new List<int>();
        private readonly List<Vec2> _uvs = new List<Vec2>();

        public Builder(Vec3[] vertices) => _vertices = vertices;

        public void Tri(int a, int b, int c, Vec2 ua, Vec2 ub, Vec2 uc)
        {
            if (Vec3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]).LengthSquared < 1e-12f)
                return; // A triangle with no width is skipped.
            _indices.Add(a);
            _indices.Add(b);
            _indices.Add(c);
            _uvs.Add(ua);
            _uvs.Add(ub);
            _uvs.Add(uc);
        }

        public void Quad(int a, int b, int c, int d, Vec2 ua, Vec2 ub, Vec2 uc, Vec2 ud)
        {
            Tri(a, b, c, ua, ub, uc);
            Tri(a, c, d, ua, uc, ud);
        }

        public Mesh Build(bool orient = true)
        {
            var mesh = new Mesh(_vertices, _indices.ToArray()) { CornerUVs = _uvs.ToArray() };
            if (orient && mesh.SignedVolume() < 0) mesh.FlipWinding();
            return mesh;
        }
    }

    /// <summary>A cube, the same length on every side.</summary>
    public static Mesh Cube(float size) => Box(size, size, size);

    /// <summary>A six-sided shape, three lengths across.</summary>
    public static Mesh Box(float width, float height, float depth)
    {
        float w = width / 2, h = height / 2, d = depth / 2;
        var b = new Builder(new[]
        {
            new Vec3(-w, -h, -d), new Vec3(w, -h, -d), new Vec3(w, h, -d), new Vec3(-w, h, -d),
            new Vec3(-w, -h, d), new Vec3(w, -h, d), new Vec3(w, h, d), new Vec3(-w, h, d)
        });
        b.Quad(4, 5, 6, 7, BL, BR, TR, TL);
        b.Quad(1, 0, 3, 2, BL, BR, TR, TL);
        b.Quad(5, 1, 2, 6, BL, BR, TR, TL);
        b.Quad(0, 4, 7, 3, BL, BR, TR, TL);
        b.Quad(7, 6, 2, 3, BL, BR, TR, TL);
        b.Quad(0, 1, 5, 4, BL, BR, TR, TL);
        return b.Build();
    }

    /// <summary>A square base with four sides meeting in a point above it.</summary>
    /// <param name="baseSize">The width and depth of the base.</param>
    /// <param name="height">From base to tip.</param>
    public static Mesh Pyramid(float baseSize, float height)
    {
        float b = baseSize / 2, h = height / 2;
        var vertices = new[]
        {
            new Vec3(-b, -h, -b), new Vec3(b, -h, -b), new Vec3(b, -h, b), new Vec3(-b, -h, b),
            new Vec3(0, h, 0)
        };
        var tip = new Vec2(0.5f, 0f);
        var b2 = new Builder(vertices);
        b2.Quad(0, 1, 2, 3, TL, TR, BR, BL);
        b2.Tri(3, 2, 4, BL, BR, tip);
        b2.Tri(2, 1, 4, BL, BR, tip);
        b2.Tri(1, 0, 4, BL, BR, tip);
        b2.Tri(0, 3, 4, BL, BR, tip);
        return b2.Build();
    }

    /// <summary>A ball.</summary>
    /// <param name="radius">From centre to surface.</param>
    /// <param name="segments">Around the equator (at least 3).</param>
    /// <param name="rings">From pole to pole (at least 2).</param>
    public static Mesh Sphere(float radius, int segments = 24, int rings = 12)
    {
        if (segments < 3) throw new ArgumentOutOfRangeException(nameof(segments));
        if (rings < 2) throw new ArgumentOutOfRangeException(nameof(rings));
        var vertices = new List<Vec3>();
        for (int ring = 0; ring <= rings; ring++)
        {
            double lat = Math.PI * ring / rings;
            for (int seg = 0; seg < segments; seg++)
            {
                double lon = 2 * Math.PI * seg / segments;
                vertices.Add(new Vec3(
                    (float)(radius * Math.Sin(lat) * Math.Cos(lon)),
                    (float)(radius * Math.Cos(lat)),
                    (float)(radius * Math.Sin(lat) * Math.Sin(lon))));
            }
        }

        var b = new Builder(vertices.ToArray());
        for (int ring = 0; ring < rings; ring++)
        {
            float vTop = (float)ring / rings, vBottom = (float)(ring + 1) / rings;
            for (int seg = 0; seg < segments; seg++)
            {
                int nextSeg = (seg + 1) % segments;
                float uLeft = 1f - (float)seg / segments,
                      uRight = 1f - (float)(seg + 1) / segments;
                int upperLeft = ring * segments + seg,
                    upperRight = ring * segments + nextSeg,
                    lowerLeft = (ring + 1) * segments + seg,
                    lowerRight = (ring + 1) * segments + nextSeg;
                b.Tri(upperLeft, lowerLeft, lowerRight,
                      new Vec2(uLeft, vTop), new Vec2(uLeft, vBottom), new Vec2(uRight, vBottom));
                b.Tri(upperLeft, lowerRight, upperRight,
                      new Vec2(uLeft, vTop), new Vec2(uRight, vBottom), new Vec2(uRight, vTop));
            }
        }
        return b.Build();
    }

    /// <summary>A ring (a doughnut).</summary>
    /// <param name="ringRadius">From the middle of the hole to the middle of the tube.</param>
    /// <param name="tubeRadius">From the middle of the tube to its outside.</param>
    /// <param name="segments">Around the ring (at least 3).</param>
    /// <param name="sides">Around the tube at any one point along the ring (at least 3).</param>
    public static Mesh Torus(float ringRadius, float tubeRadius, int segments = 32, int sides = 16)
    {
        if (segments < 3) throw new ArgumentOutOfRangeException(nameof(segments));
        if (sides < 3) throw new ArgumentOutOfRangeException(nameof(sides));
        var vertices = new List<Vec3>();
        for (int i = 0; i < segments; i++)
        {
            double u = 2 * Math.PI * i / segments;
            for (int j = 0; j < sides; j++)
            {
                double v = 2 * Math.PI * j / sides;
                double r = ringRadius + tubeRadius * Math.Cos(v);
                vertices.Add(new Vec3(
                    (float)(r * Math.Cos(u)),
                    (float)(tubeRadius * Math.Sin(v)),
                    (float)(r * Math.Sin(u))));
            }
        }
        var b = new Builder(vertices.ToArray());
        for (int i = 0; i < segments; i++)
        {
            float uRound = (float)i / segments, uNextRound = (float)(i + 1) / segments;
            for (int j = 0; j < sides; j++)
            {
                float vThrough = (float)j / sides, vNextThrough = (float)(j + 1) / sides;
                int next = (i + 1) % segments, nextThrough = (j + 1) % sides;
                int a = i * sides + j, b1 = next * sides + j, c = next * sides + nextThrough, d = i * sides + nextThrough;
                b.Tri(a, b1, c, new Vec2(uRound, vThrough), new Vec2(uNextRound, vThrough), new Vec2(uNextRound, vNextThrough));
                b.Tri(a, c, d, new Vec2(uRound, vThrough), new Vec2(uNextRound, vNextThrough), new Vec2(uRound, vNextThrough));
            }
        }
        return b.Build();
    }

    /// <summary>A can standing on a circular end.</summary>
    /// <param name="radius">Of both ends and the side.</param>
    /// <param name="height">From end to end.</param>
    /// <param name="segments">Around the circle (at least 3).</param>
    public static Mesh Cylinder(float radius, float height, int segments = 24)
    {
        if (segments < 3) throw new ArgumentOutOfRangeException(nameof(segments));
        float h = height / 2;
        var vertices = new List<Vec3>();
        for (int i = 0; i < segments; i++)
        {
            double t = 2 * Math.PI * i / segments;
            vertices.Add(new Vec3((float)(radius * Math.Cos(t)), -h, (float)(radius * Math.Sin(t))));
        }
        for (int i = 0; i < segments; i++)
        {
            double t = 2 * Math.PI * i / segments;
            vertices.Add(new Vec3((float)(radius * Math.Cos(t)), h, (float)(radius * Math.Sin(t))));
        }
        int bottomCentre = vertices.Count;
        vertices.Add(new Vec3(0, -h, 0));
        int topCentre = vertices.Count;
        vertices.Add(new Vec3(0, h, 0));

        var disc = new Vec2(0.5f, 0.5f);
        var b = new Builder(vertices.ToArray());
        for (int i = 0; i < segments; i++)
        {
            int next = (i + 1) % segments;
            float uLeft = 1f - (float)i / segments, uRight = 1f - (float)(i + 1) / segments;
            b.Quad(next, i, segments + i, segments + next,
                   new Vec2(uRight, 1f), new Vec2(uLeft, 1f), new Vec2(uLeft, 0f), new Vec2(uRight, 0f));
            b.Tri(topCentre, segments + next, segments + i, disc, Disc(next, segments), Disc(i, segments));
            b.Tri(bottomCentre, i, next, disc, Disc(i, segments), Disc(next, segments));
        }
        return b.Build();
    }

    /// <summary>A circular base with all the points of its edge meeting in a point
    /// up high.</summary>
    public static Mesh Cone(float radius, float height, int segments = 24)
    {
        if (segments < 3) throw new ArgumentOutOfRangeException(nameof(segments));
        float h = height / 2;
        var vertices = new List<Vec3>();
        for (int i = 0; i < segments; i++)
        {
            double t = 2 * Math.PI * i / segments;
            vertices.Add(new Vec3((float)(radius * Math.Cos(t)), -h, (float)(radius * Math.Sin(t))));
        }
        int tip = vertices.Count;
        vertices.Add(new Vec3(0, h, 0));
        int baseCentre = vertices.Count;
        vertices.Add(new Vec3(0, -h, 0));

        var disc = new Vec2(0.5f, 0.5f);
        var b = new Builder(vertices.ToArray());
        for (int i = 0; i < segments; i++)
        {
            int next = (i + 1) % segments;
            float uLeft = 1f - (float)i / segments, uRight = 1f - (float)(i + 1) / segments;
            b.Tri(next, i, tip, new Vec2(uRight, 1f), new Vec2(uLeft, 1f), new Vec2((uLeft + uRight) / 2, 0f));
            b.Tri(baseCentre, i, next, disc, Disc(i, segments), Disc(next, segments));
        }
        return b.Build();
    }

    /// <summary>A flat sheet lying in the X-Z plane.</summary>
    /// <remarks>Drawn from both sides (<see cref="DoubleSided"/> is on).</remarks>
    /// <param name="divisionsX">How many cells along it (at least 1).</param>
    /// <param name="divisionsZ">How many cells across it (at least 1).</param>
    /// <param name="textureEachCell">False: the picture is stretched over the whole
    /// sheet; true: every cell gets its own copy of it.</param>
    public static Mesh Plane(float width, float depth, int divisionsX = 1, int divisionsZ = 1,
                             bool textureEachCell = false)
    {
        if (divisionsX < 1) throw new ArgumentOutOfRangeException(nameof(divisionsX));
        if (divisionsZ < 1) throw new ArgumentOutOfRangeException(nameof(divisionsZ));
        var vertices = new List<Vec3>();
        for (int j = 0; j <= divisionsZ; j++)
            for (int i = 0; i <= divisionsX; i++)
                vertices.Add(new Vec3(-width / 2 + width * i / divisionsX, 0,
                                      -depth / 2 + depth * j / divisionsZ));

        var b = new Builder(vertices.ToArray());
        int rowLength = divisionsX + 1;
        for (int j = 0; j < divisionsZ; j++)
            for (int i = 0; i < divisionsX; i++)
            {
                int a = j * rowLength + i, nextACell = a + 1, b1 = a + rowLength, b2 = b1 + 1;
                float uLeft, uRight, vNear, vFar;
                if (textureEachCell)
                {
                    // This cell's own copy of the whole picture.
                    uLeft = 0; uRight = 1; vNear = 0; vFar = 1;
                }
                else
                {
                    uLeft = (float)i / divisionsX;
                    uRight = (float)(i + 1) / divisionsX;
                    vNear = (float)j / divisionsZ;
                    vFar = (float)(j + 1) / divisionsZ;
                }
                b.Quad(b1, b2, nextACell, a,
                       new Vec2(uLeft, vFar), new Vec2(uRight, vFar),
                       new Vec2(uRight, vNear), new Vec2(uLeft, vNear));
            }
        var plane = b.Build(orient: false); // A sheet has no volume for its turning to be measured against.
        plane.DoubleSided = true;
        return plane;
    }

    /// <summary>The picture point for corner <paramref name="j"/> of
    /// <paramref name="segments"/> on the edge of a disc of radius 1/2 around the
    /// picture's centre.</summary>
    private static Vec2 Disc(int j, int segments)
    {
        double t = 2 * Math.PI * j / segments;
        return new Vec2(0.5f + 0.5f * (float)Math.Cos(t), 0.5f + 0.5f * (float)Math.Sin(t));
    }
}
