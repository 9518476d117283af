namespace ELVIRO;

/// <summary>
/// Where runtime game content lives — the on-disk counterpart to the resources that
/// ship inside the binary. Content read from this folder can be replaced without
/// rebuilding.
///
/// A relative folder resolves against <c>AppDomain.CurrentDomain.BaseDirectory</c>,
/// the same way <see cref="SimpleSettings.ResolvePath"/> does.
/// </summary>
public static class Assets
{
    private static string _folder = "Assets";

    /// <summary>
    /// The runtime asset folder — <c>"Assets"</c> out of the box, relative to the
    /// executable on disk. It must not be empty.
    /// </summary>
    public static string Folder
    {
        get => _folder;
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("The asset folder cannot be empty.", nameof(value));
            _folder = value;
        }
    }

    /// <summary>
    /// <see cref="Folder"/> made absolute: a rooted path verbatim, a relative one under
    /// the running executable's directory.
    /// </summary>
    public static string FolderPath => System.IO.Path.IsPathRooted(_folder)
        ? _folder
        : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _folder);

    /// <summary>The absolute path of a named asset, e.g. <c>Assets.Path("Themes/Classic.json")</c>.</summary>
    public static string Path(string file)
    {
        if (file == null) throw new ArgumentNullException(nameof(file));
        return System.IO.Path.Combine(FolderPath, file);
    }

    /// <summary>True when the named asset is present on disk.</summary>
    public static bool Exists(string file) => file != null && File.Exists(Path(file));
}
