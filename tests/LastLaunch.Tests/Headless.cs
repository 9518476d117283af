using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ELVIRO;
using LastLaunch;
using SDL2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LastLaunch.Tests;

/// <summary>
/// Runs the tests with no display and no sound card (SDL's own dummy drivers), with the saves and
/// bindings folder in a temporary folder, and steps the real game one tick at a time.
/// </summary>
public static class Headless
{
    [DllImport("libc", SetLastError = true)]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// The process id in the folder name keeps two test runs at once from sharing, or deleting,
    /// each other's saves.
    /// </summary>
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "lastlaunch-tests-" + Environment.ProcessId);

    /// <summary>XDG_CONFIG_HOME, not there until the game makes it, as on a new machine.</summary>
    public static readonly string ConfigHome = Path.Combine(DataHome, "config");

    public static readonly SimulatedKeyboardSource Keys = new();

    /// <summary>
    /// A module initializer runs before any test touches the assembly's types, so the dummy drivers
    /// are set before SDL starts.
    /// </summary>
    [ModuleInitializer]
    internal static void Setup()
    {
        // SDL reads the C environment, .NET's folders the managed one.
        setenv("SDL_VIDEODRIVER", "dummy", 1);
        setenv("SDL_AUDIODRIVER", "dummy", 1);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        // Clears what an earlier run left behind.
        ClearData();
        // There is one shared key source for every game, which is why the assembly turns off
        // parallel tests.
        Input.Default.Source = Keys;
    }

    /// <summary>An empty folder for the tests' own files, with no saves and bindings folder in it.</summary>
    public static void ClearData()
    {
        if (Directory.Exists(DataHome)) Directory.Delete(DataHome, true);
        Directory.CreateDirectory(DataHome);
    }

    /// <summary>The game as <see cref="Program"/> starts it, initialised, on its first screen.</summary>
    public static LastLaunchGame Start()
    {
        // Keys left down by a test that failed mid-hold would otherwise carry into this game.
        Keys.SetAllKeysUp();
        Input.Reset();
        var game = new LastLaunchGame();
        Assert.True(game.Initialize());
        return game;
    }

    /// <summary>One tick of the game's own loop: input, logic and a frame.</summary>
    public static void Tick(this GameBase game, int ticks = 1)
    {
        // Stops once the game asks to exit, so ticking past a screen that quits steps nothing
        // more.
        for (int i = 0; i < ticks && !game.IsExiting; i++)
        {
            game.PumpInput();
            game.PreLogic(game, game.CurrentEvent);
            game.OnLogic(game);
            game.RenderFrame();
        }
    }

    /// <summary>Holds a key for some ticks, then lets it go for one.</summary>
    public static void Press(this GameBase game, SDL.SDL_Scancode key, int ticks = 1)
    {
        Keys.SetKey(key, true);
        game.Tick(ticks);
        Keys.SetKey(key, false);
        // The release tick lets the game see the key go up, so two presses of the same key in a
        // row count as two.
        game.Tick();
    }

    /// <summary>What StartGame does when its loop ends: the game's own shutdown, then the renderer's.</summary>
    public static void Stop(this GameBase game)
    {
        // OnShutdown is not public, so it is reached by reflection. The renderer is shut down even
        // if the game's shutdown throws, so the next test can start it again.
        try { typeof(GameBase).GetMethod("OnShutdown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(game, null); }
        finally { Renderer.Instance.Shutdown(); }
    }
}
