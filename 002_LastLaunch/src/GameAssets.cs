using System.Reflection;
using ELVIRO;

namespace LastLaunch;

// Where the game's own files live and how to read them. They are not loose files on disk. The whole Assets folder is compiled into the program as embedded resources (see LastLaunch.csproj), so a finished executable runs from any folder with nothing beside it.
//
// What counts as an asset is defined in one place only, the Assets ItemGroup in LastLaunch.csproj. A path is an asset if that ItemGroup includes it and it is not excluded there. Anything left out of the build is simply absent from the game with no build error.
//
// Paths are written the way the old `Assets\sprites\hero.png` strings were, back slashes and all. They are normalised on the way in, so nothing else in the code has to change.
public static class GameAssets
{
    private const string Prefix = "Assets/";

    // This file belongs to the game, so its own assembly holds the game's resources.
    private static readonly Assembly Assembly = typeof(GameAssets).Assembly;

    // The resource name each one is embedded under, keyed by the same form `All` returns, built at startup.
    // Matched without minding the case or the direction of the slashes, because this is what lets the old Windows spellings keep working.
    private static readonly Dictionary<string, string> Names = BuildIndex();

    private static Dictionary<string, string> BuildIndex()
    {
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in Assembly.GetManifestResourceNames())
        {
            var normalised = name.Replace('\\', '/');
            if (normalised.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                index[normalised[Prefix.Length..]] = name;
        }
        return index;
    }

    // Points the engine's own resource loading at the game's assembly.
    public static void Initialize()
    {
        ResourceInfo.Assembly = Assembly;
    }

    // Every asset the game can open.
    public static IEnumerable<string> All => Names.Keys;

    /// <summary>
    /// A null path is never an asset.
    /// </summary>
    public static bool Exists(string path) => path != null && Names.ContainsKey(Normalize(path));

    // An asset as this engine's own types want it.
    public static ResourceInfo Resource(string path) => new(ManifestName(path));

    // An asset's bytes, or null when it is not embedded. Callers that can carry on without it (a font) check this; ReadText is for the files the game cannot run without.
    public static byte[]? ReadBytes(string path)
    {
        if (!Exists(path)) return null;
        // Exists has just confirmed the name is in the index built from the manifest.
        using var stream = Assembly.GetManifestResourceStream(Names[Normalize(path)])!;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    public static string ReadText(string path) =>
        new System.Text.UTF8Encoding(false).GetString(ReadBytes(path) ?? throw NotFound(path)).TrimStart('\uFEFF');

    // An asset that is not embedded fails loudly here rather than somewhere further on.
    private static string ManifestName(string path)
    {
        if (!Exists(path)) throw NotFound(path);
        return Names[Normalize(path)];
    }

    // Turns "images/room_01.txt" and "room_02.txt", named inside a story beneath images/, into "images/room_02.txt".
    // No story file has to know whether it sits at the top of Assets or in one of its folders.
    public static string Resolve(string fromAsset, string relative)
    {
        var folder = Normalize(fromAsset);
        var slash = folder.LastIndexOf('/');
        // An asset at the top of Assets has no folder, so relative paths resolve from the top.
        folder = slash < 0 ? string.Empty : folder[..slash];

        var parts = new List<string>(folder.Length == 0 ? [] : folder.Split('/'));
        foreach (var part in Normalize(relative).Split('/'))
        {
            // A ".." above the top of Assets is dropped rather than leaving it:
            // Resolve("images/a.txt", "../../b.txt") gives "b.txt".
            if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); continue; }
            // Empty parts from doubled or trailing slashes, and ".", add nothing.
            if (part.Length == 0 || part == ".") continue;
            parts.Add(part);
        }
        return string.Join("/", parts);
    }

    // One form for writing a path and reading it back: forward slashes, no leading Assets/ folder, and never a leading slash that would make it read as something rooted on the disk.
    private static string Normalize(string? path)
    {
        var clean = (path ?? string.Empty).Trim().Replace('\\', '/');
        if (clean.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) clean = clean[Prefix.Length..];
        return clean.TrimStart('/');
    }

    private static FileNotFoundException NotFound(string path) => new(
        $"Asset '{path}' is not embedded in the game. It must be in the Assets folder (and not excluded in LastLaunch.csproj) when the game is built.", path);
}
