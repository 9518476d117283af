using System;
using System.Collections.Generic;
using System.IO;

namespace ELVIRO;

/// <summary>
/// Locates the font files a program is pointed at, wherever the platform keeps them.
/// <para>
/// Every platform keeps the fonts in its own folders — folders which may also move
/// between versions — so a font is named by the file it's known by, and searched for,
/// unless an explicit path or an environment variable says where to look.<br />
/// When no explicit search folders are set at runtime, a set of common system font locations
/// is used instead.
/// </para>
/// </summary>
public static class FontFinder
{
    /// <summary>
    /// The folders a font is looked for in — by default, the font folders of the platform,
    /// then the usual places fonts are installed on desktop Unix-likes and macOS.
    /// Assign explicit folders to search in only those.
    /// </summary>
    public static readonly IList<string> SearchFolders = CreateDefaultFolders();

    private static IList<string> CreateDefaultFolders()
    {
        List<string> folders = new();

        AddIfUseful(folders, Environment.GetFolderPath(Environment.SpecialFolder.Fonts));
        AddIfUseful(folders, "/usr/share/fonts/truetype/dejavu");
        AddIfUseful(folders, "/usr/share/fonts/truetype/liberation");
        AddIfUseful(folders, "/usr/share/fonts/truetype/freefont");
        AddIfUseful(folders, "/usr/share/fonts/truetype");
        AddIfUseful(folders, "/usr/share/fonts/dejavu");
        AddIfUseful(folders, "/usr/share/fonts");
        AddIfUseful(folders, "/Library/Fonts");
        AddIfUseful(folders, "/System/Library/Fonts");

        return folders;
    }

    private static void AddIfUseful(List<string> list, string folder)
    {
        if (!string.IsNullOrEmpty(folder) && !list.Contains(folder))
            list.Add(folder);
    }

    /// <summary>
    /// Returns the first font found, preferring the order the <paramref name="candidates"/> are given in —
    /// a file name is searched for in the <see cref="SearchFolders"/>, a path is used as it stands —
    /// or <see langword="null"/> when none of them is found.
    /// </summary>
    public static string? Find(params string[]? candidates)
    {
        if (candidates is null)
            return null;

        foreach (string? candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
                continue;

            if (IsPlainFileName(candidate!))
            {
                foreach (string folder in SearchFolders)
                {
                    string path = Path.Combine(folder, candidate!);

                    if (File.Exists(path))
                        return path;
                }
            }
            else if (File.Exists(candidate!))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Like <see cref="Find"/>, but the environment variable <paramref name="environmentVariable"/>,
    /// when it names a file that exists, is preferred over the <paramref name="candidates"/>.
    /// </summary>
    public static string? FindWithOverride(string environmentVariable, params string[]? candidates)
    {
        if (!string.IsNullOrEmpty(environmentVariable))
        {
            string? value = Environment.GetEnvironmentVariable(environmentVariable);

            if (!string.IsNullOrWhiteSpace(value) && File.Exists(value))
                return value;
        }

        return Find(candidates);
    }

    private static bool IsPlainFileName(string candidate) =>
        candidate.IndexOf('/') < 0 &&
        candidate.IndexOf('\\') < 0 &&
        !Path.IsPathRooted(candidate);
}
