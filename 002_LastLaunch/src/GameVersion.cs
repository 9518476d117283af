using System.Reflection;

namespace LastLaunch;

// One source of truth for the version shown on screen and in the window
// title. Derived from the executable's own AssemblyInformationalVersion
// (set by the csproj), so bumping the version in exactly one place - the
// LastLaunch.csproj <Version> property - updates every screen that shows it.
public static class GameVersion
{
    // The informational version with any build metadata suffix (+sha)
    // dropped, e.g. "0.1.0-alpha.0" or "0.1.0". Falls back to the assembly
    // version when AssemblyInformationalVersion is absent (e.g. a local
    // build that didn't set <Version>).
    private static readonly string Full = ReadVersion();

    // The bare version number (before any -suffix), e.g. "0.1.0".
    public static string Number => Full.Split('-')[0];

    // Everything after the first '-', lowercased, e.g. "dev" or "alpha.0".
    // Empty for a stable version with no suffix.
    public static string Stage => Full.Contains('-') ? Full[(Full.IndexOf('-') + 1)..].ToLowerInvariant() : string.Empty;

    // Whether this is a prerelease build rather than a stable one.
    public static bool IsTestBuild => Stage.Length > 0;

    // "VERSION 0.1.0" for a stable build, "DEV 0.1.0" / "RC 0.1.0" for a
    // prerelease.
    public static string Display => (IsTestBuild ? Stage.ToUpperInvariant() : "VERSION") + " " + Number;

    // The plain full version string, suffix included.
    public static string Text => Full;

    private static string ReadVersion()
    {
        var attr = typeof(GameVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        var raw = attr?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(raw))
        {
            var asm = typeof(GameVersion).Assembly.GetName().Version;
            // Only major.minor.build are used, so the fallback has the same three-part shape as a
            // set version. With no version at all, the game shows 0.0.0.
            raw = asm == null ? "0.0.0" : $"{asm.Major}.{asm.Minor}.{asm.Build}";
        }

        // Cut at the first '+', so "0.1.0-rc.1+abc123" becomes "0.1.0-rc.1" and build metadata
        // never leaks into Stage.
        var plus = raw.IndexOf('+');
        return (plus >= 0 ? raw[..plus] : raw).Trim();
    }
}
