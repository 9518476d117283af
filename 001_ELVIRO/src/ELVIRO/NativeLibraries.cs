using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace ELVIRO;

// SDL2-CS keeps its bindings under the historical library names (SDL2, SDL2_ttf,
// SDL2_mixer) while a Linux box names those files libSDL2-2.0.so.0 and friends, so every
// P/Invoke call failed with DllNotFoundException. The runtime consults this hook whenever
// an assembly's imports cannot be satisfied normally; answering here simply retries
// NativeLibrary.TryLoad under the alternative names. Same-named libraries still win when
// they exist, so a Windows build resolves SDL2.dll exactly as before.
internal static class NativeLibraries
{
    private static readonly Dictionary<string, string[]> Candidates = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SDL2"] = new[]
        {
            // Versioned Linux files plus unversioned aliases, then the macOS names.
            "libSDL2-2.0.so.0", "libSDL2-2.0.so", "libSDL2.so",
            "libSDL2-2.0.0.dylib", "libSDL2.dylib",
        },
        ["SDL2_ttf"] = new[]
        {
            "libSDL2_ttf-2.0.so.0", "libSDL2_ttf-2.0.so", "libSDL2_ttf.so",
            "libSDL2_ttf-2.0.0.dylib", "libSDL2_ttf.dylib",
        },
        ["SDL2_mixer"] = new[]
        {
            "libSDL2_mixer-2.0.so.0", "libSDL2_mixer-2.0.so", "libSDL2_mixer.so",
            "libSDL2_mixer-2.0.0.dylib", "libSDL2_mixer.dylib",
        },
    };

    [ModuleInitializer]
    internal static void Register()
    {
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += Resolve;
    }

    private static IntPtr Resolve(Assembly requestingAssembly, string libraryName)
    {
        // A library name may arrive with a ".dll" suffix; strip it before the lookup.
        string baseName = libraryName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? libraryName[..^4]
            : libraryName;
        if (!Candidates.TryGetValue(baseName, out string[]? names))
            return IntPtr.Zero;
        foreach (string candidate in names)
        {
            if (NativeLibrary.TryLoad(candidate, requestingAssembly, null, out IntPtr handle))
                return handle;
        }
        return IntPtr.Zero;
    }
}
