/*
 * Projects meshes and debug lines through a camera onto the 2D SDL target on the CPU, and defers
 * all drawing until End. Begin stores the view matrix, viewport centre and focal length and clears
 * the queues. Each Draw transforms, culls, lights, fogs, near-clips and projects triangles into
 * the shared _tris list; textured triangles are subdivided until their screen edges are short.
 * DrawLine queues segments into _segs. End draws the segments, then sorts the triangles far to
 * near and hands runs of the same texture to SdlGeometry, falling back to outlines. Calls must go
 * Begin, draws, End, and EnsureFrame throws otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SDL2;

namespace ELVIRO.Graphics3D
{
    /// <summary>
    /// A software renderer: vertices are transformed entirely on the CPU and
    /// rasterised through SDL's render-geometry API.
    /// </summary>
    /// <remarks>
    /// Top-down calls:
    ///   Begin(camera) → any number of Draw/DrawLine → End.
    /// End flushes everything once, with triangles sorted back to front and
    /// batched by texture.
    /// </remarks>
    public sealed class Renderer3D
    {
        /// <summary>
        /// One batch holds 2048 triangles, or 6144 vertices per geometry call. Since vertices are
        /// added in threes, the batch fills exactly.
        /// </summary>
        private const int BatchTriangles = 2048;
        /// <summary>
        /// An edge of 100 px splits into about 50 px and then 25 px edges, stopping at level 2.
        /// </summary>
        private const float SubdivideAbove = 40f;   // screen pixels per textured edge
        /// <summary>
        /// Three levels cap one textured triangle at 4^3 = 64 pieces.
        /// </summary>
        private const int MaxSubdivision = 3;

        /// <summary>
        /// Projected triangles that wait for End; Begin clears them, so a second Begin before End
        /// discards them.
        /// </summary>
        private readonly List<Tri> _tris = new List<Tri>();
        private readonly List<Seg> _segs = new List<Seg>();
        /// <summary>
        /// Reused each frame; Flush empties it whenever it fills.
        /// </summary>
        private GeometryVertex[] _batch = new GeometryVertex[BatchTriangles * 3];
        /// <summary>
        /// Grown in End to 1.5 times the triangle count and then reused across frames.
        /// </summary>
        private float[] _sortKeys = new float[0];
        private int[] _sortOrder = new int[0];
        /// <summary>
        /// Scratch arrays sized to the largest mesh seen so far. They never shrink, so entries past
        /// the current mesh's vertex count are stale.
        /// </summary>
        private Vec3[] _world = new Vec3[0];
        private Vec3[] _view = new Vec3[0];

        private Camera3D _camera;
        private Mat4 _viewMatrix;
        /// <summary>
        /// Per-frame projection values, valid only between Begin and End.
        /// </summary>
        private float _cx, _cy, _focal, _near, _far;
        private bool _inFrame;
        /// <summary>
        /// Viewport edges, used only to reject textured triangles that lie wholly off-screen.
        /// </summary>
        private float _vx0, _vy0, _vx1, _vy1;

        /// <summary>
        /// Screen-space triangle ready to rasterise; untextured entries keep zero UVs and a zero
        /// Texture.
        /// </summary>
        private struct Tri
        {
            public float Depth;              // view-space, positive away
            public float X0, Y0, X1, Y1, X2, Y2;
            public float U0, V0, U1, V1, U2, V2;
            public IntPtr Texture;
            public SDL.SDL_Color Color;      // tint already lit and fogged
        }

        private struct Seg
        {
            public float X0, Y0, X1, Y1;
            public SDL.SDL_Color Color;
        }

        /// <summary>
        /// Stored normalised; this is the direction light travels, and Draw negates it to get the
        /// direction toward the light.
        /// </summary>
        private Vec3 _light;

        /// <summary>
        /// Fog and Wireframe keep their default of false; only the settings below are given
        /// starting values.
        /// </summary>
        public Renderer3D()
        {
            _light = new Vec3(-0.4f, -1.0f, -0.6f).Normalized();
            Ambient = 0.3f;
            CullBackFaces = true;
            Textures = true;
            FogColor = new SDL.SDL_Color { r = 0, g = 0, b = 0, a = 255 };
            FogStart = 20f;
            FogEnd = 60f;
        }

        /// <summary>Direction the light travels (it is negated internally).</summary>
        public Vec3 LightDirection
        {
            get { return _light; }
            set { _light = value.Normalized(); }
        }

        /// <summary>Floor on faces turned away from the light so they never vanish (0..1).</summary>
        public float Ambient { get; set; }

        /// <summary>Skip triangles facing away from the camera unless the mesh is double-sided.</summary>
        public bool CullBackFaces { get; set; }

        /// <summary>Toggle texturing globally, even if meshes have one.</summary>
        public bool Textures { get; set; }

        /// <summary>Draw triangle edges instead of filling them.</summary>
        public bool Wireframe { get; set; }

        /// <summary>Blend geometry at distance toward FogColor between FogStart and FogEnd.</summary>
        public bool Fog { get; set; }
        public SDL.SDL_Color FogColor { get; set; }
        public float FogStart { get; set; }
        public float FogEnd { get; set; }

        /// <summary>Triangles submitted last frame, before any rejection. Profiling input.</summary>
        public int TrianglesSubmitted { get; private set; }

        /// <summary>Triangles that were actually queued after near-clip and back-face tests.</summary>
        public int TrianglesDrawn { get; private set; }

        /// <summary>
        /// Uses the whole logical render size as the viewport.
        /// </summary>
        public void Begin(Camera3D camera)
        {
            Begin(camera, new Rectangle(0, 0,
                Renderer.Instance.LogicalWidth, Renderer.Instance.LogicalHeight));
        }

        public void Begin(Camera3D camera, Rectangle viewport)
        {
            if (camera == null) throw new ArgumentNullException("camera");
            _camera = camera;
            _viewMatrix = camera.ViewMatrix;
            // Projected points are centred on the viewport's middle, not on the window's.
            _cx = viewport.X + viewport.Width / 2f;
            _cy = viewport.Y + viewport.Height / 2f;
            _vx0 = viewport.Left; _vx1 = viewport.Right;
            _vy0 = viewport.Top; _vy1 = viewport.Bottom;
            // FieldOfView is vertical, in degrees; PI/360 halves it and converts it to radians.
            // For a height of 600 and 90°, tan 45° = 1 gives a focal of 300.
            _focal = viewport.Height / 2f
                     / (float)Math.Tan(camera.FieldOfView * Math.PI / 360.0);
            // Clamped above zero, so points that pass the near clip keep Z < 0 and Project never
            // divides by zero.
            _near = Math.Max(0.001f, camera.Near);
            _far = camera.Far;
            _tris.Clear();
            _segs.Clear();
            TrianglesSubmitted = 0;
            TrianglesDrawn = 0;
            _inFrame = true;
        }

        /// <summary>Draw an object with its own transform, tint and texture.</summary>
        public void Draw(Object3D obj)
        {
            // A texture set on the object overrides the mesh's own texture.
            if (!obj.Visible || obj.Mesh == null) return;
            IntPtr tex = obj.Texture != IntPtr.Zero ? obj.Texture : obj.Mesh.Texture;
            Draw(obj.Mesh, obj.WorldMatrix, obj.Color, tex);
        }

        public void Draw(Mesh mesh, Mat4 world, SDL.SDL_Color tint)
        {
            Draw(mesh, world, tint, mesh.Texture);
        }

        public void Draw(Mesh mesh, Mat4 world, SDL.SDL_Color tint, IntPtr texture)
        {
            EnsureFrame();
            // CornerUVs holds one UV per triangle corner (t*3+k). When texturing is off, in
            // wireframe, or with no UVs, texture becomes Zero and the untextured path is used.
            Vec2[] uvs = (Textures && !Wireframe && texture != IntPtr.Zero) ? mesh.CornerUVs : null;
            if (uvs == null) texture = IntPtr.Zero;
            int triCount = mesh.TriangleCount;
            // Counted before any culling, even when the whole mesh is rejected below.
            TrianglesSubmitted += triCount;

            Mat4 modelView = _viewMatrix * world;

            // whole-mesh culling: object sphere against near plane and far
            Vec3 centerView = modelView.TransformPoint(Vec3.Zero);
            // The longest of the first three columns is the largest axis scale, so the bounding
            // sphere still covers a non-uniformly scaled mesh.
            float scale = Math.Max(
                Math.Max(new Vec3(world.M11, world.M21, world.M31).Length,
                         new Vec3(world.M12, world.M22, world.M32).Length),
                         new Vec3(world.M13, world.M23, world.M33).Length);
            float r = mesh.Radius * scale;
            // The camera looks down -Z. A centre at z=+3 with r=2 gives 1 > -near and is rejected.
            // A centre at z=-5 is kept.
            if (centerView.Z - r > -_near || -centerView.Z - r > _far) return;

            Vec3[] local = mesh.Vertices;
            // Both arrays grow together because the loop below fills them in step.
            if (_world.Length < local.Length)
            {
                _world = new Vec3[local.Length];
                _view = new Vec3[local.Length];
            }
            // World positions feed the lighting normal; view positions feed culling, clipping and
            // projection.
            for (int v = 0; v < local.Length; v++)
            {
                _world[v] = world.TransformPoint(local[v]);
                _view[v] = modelView.TransformPoint(local[v]);
            }

            int[] indices = mesh.Indices;
            SDL.SDL_Color[] triangleColors = mesh.TriangleColors;
            Vec3 sunDir = -_light;
            // Clipping one triangle against one plane yields at most 4 vertices.
            Vec3[] o = new Vec3[4];
            Vec2[] ou = new Vec2[4];

            for (int t = 0; t < triCount; t++)
            {
                int i0 = indices[t * 3], i1 = indices[t * 3 + 1], i2 = indices[t * 3 + 2];
                Vec3 a = _view[i0], b = _view[i1], c = _view[i2];

                // back-face cull: camera faces -Z in view space
                bool back = Vec3.Dot(Vec3.Cross(b - a, c - a), a) >= 0f;
                // Back faces are still drawn, lit from their flipped normal, on double-sided
                // meshes or when culling is off.
                if (back && !mesh.DoubleSided && CullBackFaces) continue;

                // flat directional lighting (single Lambert term)
                Vec3 n = Vec3.Cross(_world[i1] - _world[i0], _world[i2] - _world[i0]).Normalized();
                // Flipping lets the visible side of a back face receive the light.
                if (back) n = -n;
                float gain = Math.Max(0f, Vec3.Dot(n, sunDir));
                // With Ambient 0.3 and gain 0.5 the shade is 0.3 + 0.7*0.5 = 0.65. Wireframe
                // ignores lighting.
                float shade = Wireframe ? 1f : (Ambient + (1f - Ambient) * gain);

                // Without per-triangle colours the base is white, so only the tint shows.
                SDL.SDL_Color baseColor = triangleColors != null ? triangleColors[t]
                    : new SDL.SDL_Color { r = 255, g = 255, b = 255, a = 255 };
                // Base 200, tint 128 and shade 0.65 give 200*128/255*0.65 ≈ 65.3. The value stays
                // a float until ToByte clamps it.
                float cr = baseColor.r * tint.r / 255f * shade;
                float cg = baseColor.g * tint.g / 255f * shade;
                float cb = baseColor.b * tint.b / 255f * shade;

                // Untextured triangles carry zero UVs through the clip.
                Vec2 u0 = uvs != null ? uvs[t * 3] : new Vec2();
                Vec2 u1 = uvs != null ? uvs[t * 3 + 1] : new Vec2();
                Vec2 u2 = uvs != null ? uvs[t * 3 + 2] : new Vec2();

                // Returns 0 when the triangle lies fully in front of the near plane, 3 when it
                // needs no clip, and 3 or 4 when it is cut.
                int count = ClipNear(a, b, c, u0, u1, u2, o, ou);
                if (count < 3) continue;

                // Average view distance of the clipped polygon. It drives the far test, fog, and
                // the sort key of untextured triangles.
                float depth = 0f;
                for (int k = 0; k < count; k++) depth += -o[k].Z;
                depth /= count;
                // The far test uses the average, so a triangle that reaches past the far plane can
                // still be kept.
                if (depth > _far) continue;

                if (Fog)
                {
                    // Linear blend toward FogColor; f = 1 gives pure fog colour.
                    float f = FogFactor(depth);
                    cr += (FogColor.r - cr) * f;
                    cg += (FogColor.g - cg) * f;
                    cb += (FogColor.b - cb) * f;
                }
                // Alpha is always opaque.
                SDL.SDL_Color tri = new SDL.SDL_Color
                {
                    r = ToByte(cr), g = ToByte(cg), b = ToByte(cb), a = 255
                };

                // fan-triangulate the clipped polygon
                for (int k = 1; k + 1 < count; k++)
                {
                    // The textured path projects, off-screen culls and subdivides inside
                    // EmitTextured. Untextured pieces are projected here without a viewport test
                    // and share the polygon's depth.
                    if (texture != IntPtr.Zero)
                        EmitTextured(o[0], o[k], o[k + 1], ou[0], ou[k], ou[k + 1], tri, texture, 0);
                    else
                    {
                        float x0, y0, x1, y1, x2, y2;
                        Project(o[0], out x0, out y0);
                        Project(o[k], out x1, out y1);
                        Project(o[k + 1], out x2, out y2);
                        // Drops pieces whose projected corners blow up near the camera plane.
                        if (IsUsable(x0, y0) && IsUsable(x1, y1) && IsUsable(x2, y2))
                        {
                            _tris.Add(new Tri
                            {
                                Depth = depth,
                                X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
                                Color = tri
                            });
                            // Counts fan pieces, so a clipped quad adds 2. Subdivided textured
                            // pieces also count one each, so this can exceed TrianglesSubmitted.
                            TrianglesDrawn++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Emit a view-space triangle for a textured mesh. Textures are affine
        /// (no per-vertex depth), so long triangles wobble – we split long
        /// edges until each stays near enough to linear in screen space.
        /// </summary>
        private void EmitTextured(Vec3 a, Vec3 b, Vec3 c, Vec2 ua, Vec2 ub, Vec2 uc,
                                  SDL.SDL_Color color, IntPtr texture, int level)
        {
            float ax, ay, bx, by, cx, cy;
            Project(a, out ax, out ay);
            Project(b, out bx, out by);
            Project(c, out cx, out cy);
            // One unusable corner discards the whole triangle and all its subdivisions.
            if (!IsUsable(ax, ay) || !IsUsable(bx, by) || !IsUsable(cx, cy)) return;

            // cull fully off-screen
            if ((ax < _vx0 && bx < _vx0 && cx < _vx0) || (ax > _vx1 && bx > _vx1 && cx > _vx1)
                    || (ay < _vy0 && by < _vy0 && cy < _vy0) || (ay > _vy1 && by > _vy1 && cy > _vy1))
                return;

            // Uses screen length, so distant triangles are rarely split while near ones are.
            float longest = Math.Max(Dist(ax, ay, bx, by), Math.Max(Dist(bx, by, cx, cy), Dist(cx, cy, ax, ay)));
            if (level < MaxSubdivision && longest > SubdivideAbove)
            {
                // Midpoints are taken in view space and UVs are halved linearly. The four children
                // are three corner triangles and the centre one, all with the parent's winding.
                Vec3 ab = (a + b) / 2, bc = (b + c) / 2, ca = (c + a) / 2;
                Vec2 uab = Vec2.Mid(ua, ub), ubc = Vec2.Mid(ub, uc), uca = Vec2.Mid(uc, ua);
                EmitTextured(a, ab, ca, ua, uab, uca, color, texture, level + 1);
                EmitTextured(ab, b, bc, uab, ub, ubc, color, texture, level + 1);
                EmitTextured(ca, bc, c, uca, ubc, uc, color, texture, level + 1);
                EmitTextured(ab, bc, ca, uab, ubc, uca, color, texture, level + 1);
                return;
            }

            // keep the original corner colour
            _tris.Add(new Tri
            {
                Depth = -(a.Z + b.Z + c.Z) / 3f,
                X0 = ax, Y0 = ay, X1 = bx, Y1 = by, X2 = cx, Y2 = cy,
                U0 = ua.U, V0 = ua.V, U1 = ub.U, V1 = ub.V, U2 = uc.U, V2 = uc.V,
                Texture = texture, Color = color
            });
            TrianglesDrawn++;
        }

        /// <summary>
        /// Euclidean distance in screen pixels.
        /// </summary>
        private static float Dist(float x0, float y0, float x1, float y1)
        {
            float dx = x1 - x0, dy = y1 - y0;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Debug line in world space (clipped against the near plane).</summary>
        public void DrawLine(Vec3 a, Vec3 b, SDL.SDL_Color color)
        {
            EnsureFrame();
            Vec3 va = _viewMatrix.TransformPoint(a);
            Vec3 vb = _viewMatrix.TransformPoint(b);

            // Same near plane and Z <= -near rule as ClipNear.
            float zn = -_near;
            // Lines lying wholly in front of the near plane are dropped.
            if (va.Z > zn && vb.Z > zn) return;
            // Moves the clipped end onto the plane. With va.Z=1, vb.Z=-9 and zn=-1, t =
            // (-1-1)/(-9-1) = 0.2.
            if (va.Z > zn) va = Vec3.Lerp(va, vb, (zn - va.Z) / (vb.Z - va.Z));
            else if (vb.Z > zn) vb = Vec3.Lerp(vb, va, (zn - vb.Z) / (va.Z - vb.Z));

            // Midpoint depth, used for the far test and fog.
            float depth = -(va.Z + vb.Z) / 2f;
            if (depth > _far) return;

            if (Fog)
            {
                float f = FogFactor(depth);
                // The fogged colour is rebuilt with alpha 255, whatever alpha came in.
                color = new SDL.SDL_Color
                {
                    r = ToByte(color.r + (FogColor.r - color.r) * f),
                    g = ToByte(color.g + (FogColor.g - color.g) * f),
                    b = ToByte(color.b + (FogColor.b - color.b) * f),
                    a = 255
                };
            }

            // Segments get no viewport test; only overflowed or NaN ends are dropped.
            float x0, y0, x1, y1;
            Project(va, out x0, out y0);
            Project(vb, out x1, out y1);
            if (IsUsable(x0, y0) && IsUsable(x1, y1))
                _segs.Add(new Seg { X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, Color = color });
        }

        /// <summary>Ground grid, handy for orienting yourself when flying.</summary>
        public void DrawGrid(float halfSize, float step, SDL.SDL_Color color, float y = 0f)
        {
            // halfSize 10 with step 3 gives n=3, so there are 7 lines each way at -9..9, each
            // running the full ±10 length.
            int n = (int)Math.Floor(halfSize / step);
            for (int i = -n; i <= n; i++)
            {
                float p = i * step;
                DrawLine(new Vec3(p, y, -halfSize), new Vec3(p, y, halfSize), color);
                DrawLine(new Vec3(-halfSize, y, p), new Vec3(halfSize, y, p), color);
            }
        }

        /// <summary>
        /// Project a world-space point using the current camera. False if it is
        /// behind the camera. Handy for positioning HUD elements over 3D objects.
        /// </summary>
        public bool ProjectPoint(Vec3 world, out float screenX, out float screenY)
        {
            // Valid only inside a frame, because it uses the camera captured by Begin.
            EnsureFrame();
            Vec3 v = _viewMatrix.TransformPoint(world);
            // Points at or in front of the near plane report false with zero coordinates. There is
            // no far or viewport check.
            if (v.Z > -_near) { screenX = screenY = 0f; return false; }
            Project(v, out screenX, out screenY);
            return true;
        }

        /// <summary>Sort, batch and rasterise everything submitted since Begin.</summary>
        public void End()
        {
            EnsureFrame();
            // After this, any draw throws until the next Begin.
            _inFrame = false;

            Renderer r = Renderer.Instance;
            // Lines are drawn first and unsorted, so the triangles painted later cover them.
            foreach (Seg s in _segs)
                r.DrawLine((int)Math.Round(s.X0), (int)Math.Round(s.Y0),
                           (int)Math.Round(s.X1), (int)Math.Round(s.Y1), s.Color);

            // This path draws outlines in submission order, unsorted and untextured.
            if (Wireframe || !SdlGeometry.IsSupported)
            {
                foreach (Tri t in _tris) DrawEdges(r, t);
                return;
            }

            int n = _tris.Count;
            if (_sortKeys.Length < n)
            {
                // Growing by half again, 1000 triangles allocate 1500 slots, which leaves room for
                // later frames.
                _sortKeys = new float[n + n / 2];
                _sortOrder = new int[n + n / 2];
            }
            for (int i = 0; i < n; i++)
            {
                // Negated so the ascending sort puts the farthest first, for painter's-order
                // drawing.
                _sortKeys[i] = -_tris[i].Depth;   // farthest first
                _sortOrder[i] = i;
            }
            // Sorts _sortOrder alongside its keys over the first n entries only.
            Array.Sort(_sortKeys, _sortOrder, 0, n);

            int count = 0;
            IntPtr active = IntPtr.Zero;
            for (int k = 0; k < n; k++)
            {
                Tri t = _tris[_sortOrder[k]];
                // Flushes only when consecutive sorted triangles change texture. Interleaved
                // textures therefore produce many small batches.
                if (t.Texture != active) { Flush(r, ref count, active); active = t.Texture; }
                AddVertex(ref count, t.X0, t.Y0, t.U0, t.V0, t.Color);
                AddVertex(ref count, t.X1, t.Y1, t.U1, t.V1, t.Color);
                AddVertex(ref count, t.X2, t.Y2, t.U2, t.V2, t.Color);
                // The batch is full; it must be emptied before the next AddVertex, which has no
                // bounds check.
                if (count >= _batch.Length) Flush(r, ref count, active);
            }
            // Sends the remainder; Flush does nothing when count is 0.
            Flush(r, ref count, active);
        }

        private void EnsureFrame()
        {
            if (!_inFrame) throw new InvalidOperationException("Call Renderer3D.Begin before drawing.");
        }

        /// <summary>
        /// Writes into the next free slot. The caller must flush before count reaches
        /// _batch.Length.
        /// </summary>
        private void AddVertex(ref int count, float x, float y, float u, float v, SDL.SDL_Color color)
        {
            _batch[count].Position = new SDL.SDL_FPoint { x = x, y = y };
            _batch[count].TexCoord = new SDL.SDL_FPoint { x = u, y = v };
            _batch[count].Color = color;
            count++;
        }

        /// <summary>
        /// Rasterise the batched vertices and empty the batch. If geometry
        /// rendering fails, the batched triangles are drawn as outlines instead.
        /// </summary>
        private void Flush(Renderer renderer, ref int count, IntPtr texture)
        {
            if (count > 0)
            {
                // On failure each batched triangle is outlined in its first vertex's colour. count
                // is reset either way.
                if (!SdlGeometry.Draw(renderer.SDLRenderer, _batch, count, texture))
                    for (int i = 0; i + 2 < count; i += 3)
                        DrawEdges(renderer, new Tri
                        {
                            X0 = _batch[i].Position.x, Y0 = _batch[i].Position.y,
                            X1 = _batch[i + 1].Position.x, Y1 = _batch[i + 1].Position.y,
                            X2 = _batch[i + 2].Position.x, Y2 = _batch[i + 2].Position.y,
                            Color = _batch[i].Color
                        });
                count = 0;
            }
        }

        /// <summary>
        /// Rounds corners to whole pixels and draws the three edges as lines.
        /// </summary>
        private static void DrawEdges(Renderer r, Tri t)
        {
            r.DrawLine((int)Math.Round(t.X0), (int)Math.Round(t.Y0),
                       (int)Math.Round(t.X1), (int)Math.Round(t.Y1), t.Color);
            r.DrawLine((int)Math.Round(t.X1), (int)Math.Round(t.Y1),
                       (int)Math.Round(t.X2), (int)Math.Round(t.Y2), t.Color);
            r.DrawLine((int)Math.Round(t.X2), (int)Math.Round(t.Y2),
                       (int)Math.Round(t.X0), (int)Math.Round(t.Y0), t.Color);
        }

        private void Project(Vec3 view, out float sx, out float sy)
        {
            // Visible points have negative Z. With focal 300, the point (2,1,-10) gives
            // perspective 30, so sx = cx+60 and sy = cy-30.
            float perspective = _focal / (-view.Z);
            sx = _cx + view.X * perspective;
            sy = _cy - view.Y * perspective;   // screen Y goes down
        }

        private static bool IsUsable(float x, float y)
        {
            // Rejects NaN, and any coordinate at or beyond a million pixels, including infinities.
            return Math.Abs(x) < 1e6f && Math.Abs(y) < 1e6f && !float.IsNaN(x) && !float.IsNaN(y);
        }

        /// <summary>
        /// With start 20 and end 60, distance 30 gives (30-20)/40 = 0.25, clamped to 0..1.
        /// </summary>
        private float FogFactor(float distance)
        {
            float range = FogEnd - FogStart;
            // A zero or negative range becomes a hard step at FogStart.
            if (range <= 0) return distance >= FogStart ? 1f : 0f;
            return Math.Max(0f, Math.Min(1f, (distance - FogStart) / range));
        }

        private static byte ToByte(float v)
        {
            // Rounds half up, then clamps. 65.3 gives 65 and 300 gives 255. -4 gives (int)(-3.5) =
            // -3, which clamps to 0.
            return (byte)Math.Max(0, Math.Min(255, (int)(v + 0.5f)));
        }

        /// <summary>Sutherland-Hodgman clip of one triangle against the near plane (view space: Z &lt;= -near).</summary>
        private int ClipNear(Vec3 a, Vec3 b, Vec3 c, Vec2 ta, Vec2 tb, Vec2 tc,
                             Vec3[] output, Vec2[] outputUv)
        {
            float zn = -_near;
            // A vertex is inside when it lies at or past the near plane (Z <= -near).
            bool ia = a.Z <= zn, ib = b.Z <= zn, ic = c.Z <= zn;
            int inside = (ia ? 1 : 0) + (ib ? 1 : 0) + (ic ? 1 : 0);
            // With no corner inside, the triangle is discarded.
            if (inside == 0) return 0;
            if (inside == 3)
            {
                output[0] = a; outputUv[0] = ta;
                output[1] = b; outputUv[1] = tb;
                output[2] = c; outputUv[2] = tc;
                return 3;
            }

            // Walks each edge p→q. It keeps p when inside and adds the crossing point when exactly
            // one end is inside. One inside corner gives 3 vertices; two give 4.
            Vec3[] P = { a, b, c };
            Vec2[] U = { ta, tb, tc };
            int n = 0;
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3;
                Vec3 p = P[i], q = P[j];
                bool pIn = p.Z <= zn, qIn = q.Z <= zn;
                if (pIn) { output[n] = p; outputUv[n++] = U[i]; }
                if (pIn != qIn)
                {
                    // p.Z=0, q.Z=-10 and zn=-1 give t=0.1; the UV is interpolated with the same t.
                    float t = (zn - p.Z) / (q.Z - p.Z);
                    output[n] = Vec3.Lerp(p, q, t);
                    outputUv[n++] = Vec2.Lerp(U[i], U[j], t);
                }
            }
            return n;
        }
    }

    /// <summary>
    /// Binding for SDL_RenderGeometry. Kept in its own class so the whole 3-D
    /// path fails soft on SDL builds without geometry support.
    /// </summary>
    public static class SdlGeometry
    {
        /// <summary>
        /// Once set, stays set for the process, and every later Draw returns false at once.
        /// </summary>
        private static bool _unsupported;

        /// <summary>
        /// Called with null indices, so vertices are read in order as a plain triangle list.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("SDL2", EntryPoint = "SDL_RenderGeometry",
            CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int SDL_RenderGeometry(IntPtr renderer, IntPtr texture,
            [System.Runtime.InteropServices.In] GeometryVertex[] vertices, int numVertices,
            [System.Runtime.InteropServices.In] int[] indices, int numIndices);

        /// <summary>
        /// True until a call has found the entry point missing.
        /// </summary>
        public static bool IsSupported { get { return !_unsupported; } }

        public static bool Draw(IntPtr renderer, GeometryVertex[] vertices, int count, IntPtr texture)
        {
            // Also returns false for fewer than 3 vertices, without marking geometry unsupported.
            if (_unsupported || count < 3) return false;
            try
            {
                // A non-zero SDL result returns false but leaves the binding marked as supported.
                return SDL_RenderGeometry(renderer, texture, vertices, count, null, 0) == 0;
            }
            catch (EntryPointNotFoundException) { _unsupported = true; return false; }
        }
    }
}
