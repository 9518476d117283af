using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SDL2;

namespace ELVIRO.Graphics3D;

/// <summary>Reads shapes from Alias|Wavefront OBJ files.</summary>
/// <remarks>
///   Reads the points, texture coordinates and faces of an OBJ file, together with
///   material colours and one picture file. Everything else is ignored. Faces with
///   more than three corners are cut into triangles as a fan from their first corner.
/// </remarks>
public static class ObjLoader
{
    /// <param name="path">The OBJ file.</param>
    /// <param name="renderer">The renderer that will show the shape (needed to
    /// load any picture the file points to; zero: pictures are not loaded).</param>
    /// <param name="fitSize">The biggest dimension is set to this by moving and
    /// resizing the shape (zero or less: not at all).</param>
    /// <exception cref="ArgumentNullException">The path is null.</exception>
    /// <exception cref="FileNotFoundException">Nothing is at that path.</exception>
    /// <exception cref="InvalidDataException">The file has a faulty statement in it (the
    /// message points at its number).</exception>
    public static Mesh Load(string path, nint renderer = 0, float fitSize = 0f)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        if (!File.Exists(path))
            throw new FileNotFoundException("The model file was not found.", path);
        // Material and picture names are looked up in the OBJ file's own folder.
        string folder = Path.GetDirectoryName(Path.GetFullPath(path));
        Func<string, string> readFile = name =>
        {
            string p = Path.Combine(folder, name);
            return File.Exists(p) ? File.ReadAllText(p) : null;
        };
        Func<string, nint> loadTexture = name =>
        {
            // Without a renderer, pictures are skipped and nothing is printed.
            if (renderer == IntPtr.Zero) return IntPtr.Zero;
            string p = Path.Combine(folder, name);
            if (!File.Exists(p))
            {
                Console.WriteLine($"Texture {p} of model {path} was not found.");
                return IntPtr.Zero;
            }
            return Textures3D.Load(renderer, p);
        };
        Mesh mesh = Parse(File.ReadAllText(path), readFile, loadTexture);
        if (fitSize > 0f) mesh.FitToSize(fitSize);
        return mesh;
    }

    /// <summary>Turns OBJ text into a shape.</summary>
    /// <param name="readMaterialFile">Reads a material file the OBJ file asks for
    /// (null, or a file it does not know: no colours can be read).</param>
    /// <param name="loadTexture">Loads a picture file named by a material
    /// (null: pictures are not loaded).</param>
    /// <exception cref="ArgumentNullException">The OBJ text is null.</exception>
    /// <exception cref="InvalidDataException">The data has a faulty statement in it (the
    /// message points at its number), or no faces at all.</exception>
    public static Mesh Parse(string objText,
                             Func<string, string> readMaterialFile = null,
                             Func<string, nint> loadTexture = null)
    {
        if (objText == null) throw new ArgumentNullException(nameof(objText));

        var vertices = new List<Vec3>();
        var uvs = new List<Vec2>();
        var indices = new List<int>();
        var corners = new List<Vec2>();
        var triangleMaterial = new List<string>();
        var materials = new Dictionary<string, Material>(StringComparer.Ordinal);
        string currentMaterial = null;
        bool textureUsed = false;

        // A '\r' left by Windows line ends is removed by the Trim in StripComment.
        string[] lines = objText.Split('\n');
        for (int n = 0; n < lines.Length; n++)
        {
            string line = StripComment(lines[n]);
            if (line.Length == 0) continue;
            // Never empty here, because empty lines were skipped, so parts[0] always exists.
            string[] parts = line.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
            string keyword = parts[0];
            int lineNo = n + 1;
            switch (keyword)
            {
                case "v":
                    RequireParts(parts, 4, lineNo, "a vertex needs x y z");
                    vertices.Add(new Vec3(Number(parts[1], lineNo), Number(parts[2], lineNo), Number(parts[3], lineNo)));
                    break;
                case "vt":
                    RequireParts(parts, 2, lineNo, "a texture coordinate needs u v");
                    uvs.Add(new Vec2(Number(parts[1], lineNo),
                                     parts.Length > 2 ? 1f - Number(parts[2], lineNo) : 1f));
                    break;
                case "f":
                    RequireParts(parts, 4, lineNo, "a face needs at least 3 corners");
                    var faceVertex = new int[parts.Length - 1];
                    var faceUv = new Vec2[parts.Length - 1];
                    for (int i = 1; i < parts.Length; i++)
                    {
                        string[] pair = parts[i].Split('/');
                        // Checked against the count read so far, so a face cannot name a vertex
                        // that only comes later in the file.
                        faceVertex[i - 1] = Resolve(pair[0], vertices.Count, lineNo, "vertex");
                        // "7//3" leaves the middle part empty, so that corner has no texture
                        // coordinate; the third part is never read.
                        if (pair.Length > 1 && pair[1].Length > 0)
                        {
                            faceUv[i - 1] = uvs[Resolve(pair[1], uvs.Count, lineNo, "texture coordinate")];
                            textureUsed = true;
                        }
                    }
                    // Cut a bigger face into triangles that go round the same way it
                    // does (a fan from its first corner), like the OBJ file means them to.
                    for (int i = 1; i + 1 < faceVertex.Length; i++)
                    {
                        AddCorner(indices, corners, faceVertex[0], faceUv[0]);
                        AddCorner(indices, corners, faceVertex[i], faceUv[i]);
                        AddCorner(indices, corners, faceVertex[i + 1], faceUv[i + 1]);
                        // Stays null before the first "usemtl", and such triangles are drawn
                        // white.
                        triangleMaterial.Add(currentMaterial);
                    }
                    break;
                case "usemtl":
                    // The rest of the line is taken whole, so a name with spaces matches the
                    // "newmtl" name read the same way.
                    currentMaterial = line.Substring(keyword.Length).Trim();
                    break;
                case "mtllib":
                    if (readMaterialFile == null) break;
                    // The whole rest of the line is tried first so that a file name with spaces
                    // still works; only if that finds nothing is each word tried alone.
                    string text = readMaterialFile(line.Substring(keyword.Length).Trim());
                    if (text != null) ParseMaterials(text, materials);
                    else
                    {
                        // The rest of the line is no single file: try each name on it.
                        for (int i = 1; i < parts.Length; i++)
                        {
                            string partText = readMaterialFile(parts[i]);
                            if (partText != null) ParseMaterials(partText, materials);
                        }
                    }
                    break;
            }
        }

        if (vertices.Count == 0 || indices.Count == 0)
            throw new InvalidDataException("The OBJ data has no faces.");
        var mesh = new Mesh(vertices.ToArray(), indices.ToArray());
        // One entry per corner, in the same order as the indices. It is set only if some face gave
        // a texture coordinate.
        if (textureUsed) mesh.CornerUVs = corners.ToArray();
        if (materials.Count > 0)
        {
            // One colour per triangle, since triangleMaterial gets one entry per triangle.
            var colors = new SDL.SDL_Color[triangleMaterial.Count];
            var white = new SDL.SDL_Color { r = 255, g = 255, b = 255, a = 255 };
            bool anyColor = false;
            for (int i = 0; i < colors.Length; i++)
            {
                if (triangleMaterial[i] != null && materials.TryGetValue(triangleMaterial[i], out Material m) && m.HasColor)
                {
                    colors[i] = m.Color;
                    anyColor = true;
                }
                else colors[i] = white;
            }
            // If no triangle found a colour, no colours are set, rather than making everything
            // white.
            if (anyColor) mesh.TriangleColors = colors;

            if (loadTexture != null && textureUsed)
            {
                // Each picture file is loaded only once, however many materials or triangles name
                // it.
                var loaded = new Dictionary<string, nint>();
                foreach (string name in triangleMaterial)
                {
                    if (name != null && materials.TryGetValue(name, out Material m)
                        && m.TextureFile != null && !loaded.ContainsKey(m.TextureFile))
                        loaded[m.TextureFile] = loadTexture(m.TextureFile);
                }
                foreach (var kv in loaded)
                {
                    if (kv.Value == IntPtr.Zero) continue;
                    if (mesh.Texture == IntPtr.Zero) mesh.Texture = kv.Value;
                    else
                    {
                        // A shape holds one picture: the rest are dropped.
                        Console.WriteLine($"The model uses more than one texture; only the first is used ({kv.Key} is ignored).");
                        // Only the kept picture goes into the shape; each other loaded one is
                        // freed here, since nothing else holds it.
                        SDL.SDL_DestroyTexture(kv.Value);
                    }
                }
            }
        }
        return mesh;
    }

    private static void ParseMaterials(string text, Dictionary<string, Material> materials)
    {
        Material current = null;
        foreach (string raw in text.Split('\n'))
        {
            string line = StripComment(raw);
            if (line.Length == 0) continue;
            string[] parts = line.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
            switch (parts[0])
            {
                case "newmtl":
                    current = new Material();
                    // 6 is the length of "newmtl". If a name is used again, the later material
                    // replaces the earlier one.
                    materials[line.Substring(6).Trim()] = current;
                    break;
                case "Kd":
                    // A faulty colour line is passed over without an error, unlike faulty OBJ
                    // lines.
                    if (current != null && parts.Length >= 4
                        && TryNumber(parts[1], out float r) && TryNumber(parts[2], out float g) && TryNumber(parts[3], out float b))
                    {
                        current.Color = new SDL.SDL_Color { r = ToByte(r), g = ToByte(g), b = ToByte(b), a = 255 };
                        current.HasColor = true;
                    }
                    break;
                case "map_Kd":
                    if (current != null && parts.Length >= 2)
                        current.TextureFile = parts[parts.Length - 1].Replace('\\', '/');
                    break;
            }
        }
    }

    private static void AddCorner(List<int> indices, List<Vec2> corners, int vertex, Vec2 uv)
    {
        indices.Add(vertex);
        corners.Add(uv);
    }

    private static string StripComment(string line)
    {
        int hash = line.IndexOf('#');
        if (hash >= 0) line = line.Substring(0, hash);
        return line.Trim();
    }

    private static void RequireParts(string[] parts, int count, int lineNo, string what)
    {
        if (parts.Length < count)
            throw new InvalidDataException($"OBJ line {lineNo}: {what}.");
    }

    private static float Number(string text, int lineNo)
    {
        if (!TryNumber(text, out float value))
            throw new InvalidDataException($"OBJ line {lineNo}: '{text}' is not a number.");
        return value;
    }

    /// <summary>
    /// The invariant culture is used so "0.5" reads the same on every machine. NaN and infinities
    /// are refused.
    /// </summary>
    private static bool TryNumber(string text, out float value) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
        && !float.IsNaN(value) && !float.IsInfinity(value);

    private static int Resolve(string text, int count, int lineNo, string what)
    {
        // -1 is the newest, counting down from there (as the OBJ format does).
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) || i == 0)
            throw new InvalidDataException($"OBJ line {lineNo}: '{text}' is not a valid {what} index.");
        // Positive numbers count from 1, negative ones back from the newest. Example: with 5
        // vertices so far, 2 gives 1 and -1 gives 4.
        int index = i > 0 ? i - 1 : count + i;
        if (index < 0 || index >= count)
            throw new InvalidDataException($"OBJ line {lineNo}: {what} index {i} does not exist (there are {count} so far).");
        return index;
    }

    /// <summary>
    /// Rounds to the nearest step and clamps. Example: 0.5 gives 128, 1.2 gives 255, -0.1 gives 0.
    /// </summary>
    private static byte ToByte(float v) => (byte)Math.Max(0, Math.Min(255, (int)(v * 255f + 0.5f)));

    private sealed class Material
    {
        public SDL.SDL_Color Color;
        public bool HasColor;
        public string TextureFile;
    }
}
