/*
 * Drives the real game headlessly through its front-end screens by pressing simulated keys and
 * ticking, then checks the current state, what a frame shows, and which files and console lines
 * result. AtTitle is the shared route to the title, and PlayTests uses it too. Shows reads a
 * rectangle of the frame being built. RunMain runs the program's entry point under a watchdog that
 * posts an SDL quit event. Most tests start with ClearData, so saves left by earlier tests can't
 * change which title entries are enabled or which slots are in use.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using ELVIRO;
using SDL2;
using Xunit;
using static SDL2.SDL.SDL_Scancode;

namespace LastLaunch.Tests;

/// <summary>The screens around play, from the program's own start: logo, title, slots, intro,
/// the fullscreen and music keys, the command-line room, the crash report, saves and sound.</summary>
public class FrontEndTests
{
    /// <summary>
    /// SDL reads the C environment, so the variable is removed with libc's unsetenv, just as
    /// Headless sets variables with setenv.
    /// </summary>
    [DllImport("libc")]
    private static extern int unsetenv(string name);

    /// <summary>The game started, its logo skipped by a key, on the title once it takes input.</summary>
    internal static LastLaunchGame AtTitle()
    {
        var game = Headless.Start();
        Assert.IsType<LogoState>(game.CurrentState);
        // Ticks run before the press, and checking the state after 80 ticks shows the key, not the
        // logo's own timer, moved the game to the title.
        game.Tick(30);
        game.Press(SDL_SCANCODE_RETURN);
        game.Tick(80);                                  // far short of the logo's own length
        Assert.IsType<TitleState>(game.CurrentState);
        game.Tick(30);
        return game;
    }

    /// <summary>Whether the frame about to be shown has a pixel of this colour in a playfield rectangle.</summary>
    private static bool Shows(GameBase game, int x, int y, int w, int h, SDL.SDL_Color c)
    {
        bool found = false;
        // The read happens inside RenderFrame's callback, so it sees the frame being built. The
        // output width divided by PlayfieldWidth gives the scale s: at three times the playfield
        // width, a 100×36 playfield rectangle reads as 300×108 pixels.
        game.RenderFrame(() =>
        {
            IntPtr r = Renderer.Instance.SDLRenderer;
            SDL.SDL_GetRendererOutputSize(r, out int ow, out int oh);
            int s = ow / LastLaunchGame.PlayfieldWidth;
            var rect = new SDL.SDL_Rect { x = x * s, y = y * s, w = w * s, h = h * s };
            var px = new uint[rect.w * rect.h];
            var pin = GCHandle.Alloc(px, GCHandleType.Pinned);
            SDL.SDL_RenderReadPixels(r, ref rect, SDL.SDL_PIXELFORMAT_ARGB8888, pin.AddrOfPinnedObject(), rect.w * 4);
            pin.Free();
            // Alpha is masked off, so only red, green and blue are compared with the colour.
            found = px.Any(p => (p & 0xFFFFFF) == (uint)(c.r << 16 | c.g << 8 | c.b));
        });
        return found;
    }

    /// <summary>Program.Main as the command line runs it, closed (as the window's close button does) once
    /// <paramref name="done"/> holds, or after 30 s; the command-line statics put back after.</summary>
    private static int RunMain(Func<bool> done, params string[] args)
    {
        // StartRoom is saved here, and in finally both it and FirstScreen are reset, so whatever
        // Main sets from its arguments does not carry into later tests.
        string room = LastLaunchGame.StartRoom;
        using var ended = new CancellationTokenSource();
        var closer = Task.Run(() =>
        {
            // The watchdog waits up to 30 s for done or for Main to end. It then allows 500 ms
            // more, and if Main has still not ended it pushes SDL_QUIT as the close button would.
            SpinWait.SpinUntil(() => done() || ended.IsCancellationRequested, 30000);
            if (ended.Token.WaitHandle.WaitOne(500)) return;
            var quit = new SDL.SDL_Event { type = SDL.SDL_EventType.SDL_QUIT };
            SDL.SDL_PushEvent(ref quit);
        });
        // The entry point is invoked by reflection with args as its one string[] parameter, and
        // its int result is the exit code.
        try { return (int)typeof(LastLaunchGame).Assembly.EntryPoint!.Invoke(null, [args])!; }
        finally
        {
            // Cancelling before Wait makes the watchdog return at once if Main ended by itself,
            // instead of spinning out its 30 s.
            ended.Cancel();
            closer.Wait();
            LastLaunchGame.StartRoom = room;
            LastLaunchGame.FirstScreen = Screen.Logo;
        }
    }

    [Fact]
    public void A1_TheLogoSkipsToATitleThatGreysContinueWithoutASaveShowsTheVersionAndQuits()
    {
        // With no data, no save exists, so CONTINUE should be greyed.
        Headless.ClearData();
        var game = AtTitle();
        try
        {
            // Rectangles are in playfield coordinates; Shows scales them to the output.
            Assert.True(Shows(game, 0, 180, 100, 36, Palette.Amber));                      // the version, bottom-left
            Assert.True(Shows(game, 150, 139, 84, 12, SDLColors.FromRgb(78, 82, 94)));     // CONTINUE, greyed
            game.Press(SDL_SCANCODE_UP);
            game.Press(SDL_SCANCODE_RETURN);                                               // CONTINUE is refused
            Assert.IsType<TitleState>(game.CurrentState);
            game.Press(SDL_SCANCODE_UP);
            game.Press(SDL_SCANCODE_RETURN);                                               // QUIT
            Assert.True(game.IsExiting);
        }
        finally { game.Stop(); }
    }

    [Fact]
    public void A2_SlotsContinueTheNewestRefuseAnEmptySlotAndAskBeforeReplacing()
    {
        Headless.ClearData();
        // Slots 1 and 3 get saves; slot 3 is written last and so is the newest.
        SaveSlots.Write(Progress.NewRun(1, LastLaunchGame.StartRoom));
        SaveSlots.Write(Progress.NewRun(3, LastLaunchGame.StartRoom));       // the newest
        var game = AtTitle();
        try
        {
            game.Press(SDL_SCANCODE_RETURN);                                  // CONTINUE, selected with a save
            game.Press(SDL_SCANCODE_RETURN);                                  // the slot it opens on
            Assert.IsType<PlayState>(game.CurrentState);
            // RETURN on the slot screen opened the newest slot, 3, with no other keys.
            Assert.Equal(3, Progress.Current!.Slot);

            // Escape returns to the title. After 30 ticks, RETURN opens CONTINUE again, and UP
            // moves from slot 3 to empty slot 2, which is refused.
            game.Press(SDL_SCANCODE_ESCAPE);
            game.Tick(30);
            game.Press(SDL_SCANCODE_RETURN);
            game.Press(SDL_SCANCODE_UP);
            game.Press(SDL_SCANCODE_RETURN);                                  // slot 2 is empty
            Assert.IsType<SlotState>(game.CurrentState);

            game.Press(SDL_SCANCODE_ESCAPE);
            game.Press(SDL_SCANCODE_DOWN);
            game.Press(SDL_SCANCODE_RETURN);                                  // NEW GAME, on empty slot 2
            game.Press(SDL_SCANCODE_UP);
            game.Press(SDL_SCANCODE_RETURN);                                  // slot 1 is used: asks
            Assert.IsType<SlotState>(game.CurrentState);
            // Until the overwrite is confirmed, the current run is still the one in slot 3.
            Assert.Equal(3, Progress.Current.Slot);
            game.Press(SDL_SCANCODE_RETURN);                                  // yes
            Assert.IsType<IntroState>(game.CurrentState);
            Assert.Equal(1, Progress.Current.Slot);
        }
        finally { game.Stop(); }
    }

    [Fact]
    public void A3_TheIntroAdvancesOnConfirmThroughItsScenesAndEscSkipsIt()
    {
        Headless.ClearData();
        var game = AtTitle();
        try
        {
            game.Press(SDL_SCANCODE_RETURN);
            game.Press(SDL_SCANCODE_RETURN);                                  // NEW GAME in slot 1
            Assert.IsType<IntroState>(game.CurrentState);
            int ticks = 0;
            // Each round costs 12 ticks: Press holds for 1 tick and releases for 1, then 10 more
            // follow.
            for (; ticks < 1000 && game.CurrentState is IntroState; ticks += 12)
            {
                game.Press(SDL_SCANCODE_RETURN);
                game.Tick(10);
            }
            Assert.IsType<PlayState>(game.CurrentState);
            // The lower bound of Scenes.Length × FadeOutTicks shows that pressing confirm still
            // let every scene's fade run.
            Assert.InRange(ticks, IntroState.Scenes.Length * IntroState.FadeOutTicks, 999);

            game.Press(SDL_SCANCODE_ESCAPE);
            game.Tick(30);
            game.Press(SDL_SCANCODE_DOWN);
            game.Press(SDL_SCANCODE_RETURN);
            game.Press(SDL_SCANCODE_RETURN);                                  // NEW GAME in slot 2
            Assert.IsType<IntroState>(game.CurrentState);
            // A single Escape skips the whole intro straight into play.
            game.Press(SDL_SCANCODE_ESCAPE);
            Assert.IsType<PlayState>(game.CurrentState);
        }
        finally { game.Stop(); }
    }

    [Fact]
    public void A5_F11TogglesFullscreenAndMTheMusicOnAnyScreen()
    {
        var game = Headless.Start();
        try
        {
            game.Press(SDL_SCANCODE_F11);
            Assert.True(Renderer.Instance.IsFullscreen);
            game.Press(SDL_SCANCODE_F11);
            Assert.False(Renderer.Instance.IsFullscreen);
            // The test compares against the state it finds rather than assuming music starts
            // unmuted, so an earlier test's toggle does not change its result.
            bool muted = Music.Muted;
            game.Press(SDL_SCANCODE_M);
            Assert.NotEqual(muted, Music.Muted);
            game.Press(SDL_SCANCODE_M);
            Assert.Equal(muted, Music.Muted);
        }
        finally { game.Stop(); }
    }

    [Fact]
    public void A18_ARoomNamedOnTheCommandLineIsPlayedAtOnceInARunThatIsNotSaved()
    {
        Headless.ClearData();
        // Progress.Current is cleared so done becomes true only once Main has started a run of its
        // own.
        Progress.Current = null;
        Assert.Equal(0, RunMain(() => Progress.Current != null, LastLaunchGame.StartRoom));
        // Slot 0 is the run's slot, and no save* file appears in the bindings folder.
        Assert.Equal(0, Progress.Current!.Slot);
        Assert.Equal(LastLaunchGame.StartRoom, Progress.Current.Level);
        Assert.Empty(Directory.Exists(Bindings.Folder) ? Directory.GetFiles(Bindings.Folder, "save*") : []);
    }

    [Fact]
    public void A19_AnErrorThatStopsTheProgramLeavesACrashReport()
    {
        Headless.ClearData();
        Progress.Current = null;                  // as at the program's start
        unsetenv("DISPLAY");                      // no error dialog waiting for a click
        // done never holds, so Main must end by itself; the missing room asset makes it return 1.
        try { Assert.Equal(1, RunMain(() => false, "rooms/missing.tilemap.json")); }
        finally { Renderer.Instance.Shutdown(); }
        string report = File.ReadAllText(Path.Combine(Bindings.Folder, "lastlaunch_error.txt"));
        Assert.StartsWith("Last Launch " + GameVersion.Text, report);
        Assert.Contains("Asset 'rooms/missing.tilemap.json' is not embedded", report);
    }

    [Fact]
    public void A20_AnUnreadableSaveIsAnEmptySlotARunIsSavedAndTheGameRunsSilentWithoutSoundFiles()
    {
        Headless.ClearData();
        Directory.CreateDirectory(Bindings.Folder);
        // Slot 1's file holds text that is not a save, so the game must treat the slot as empty.
        File.WriteAllText(SaveSlots.FileFor(1), "not a save");
        var console = new StringWriter();
        var stdout = Console.Out;
        // Console output is captured to check the warnings printed about the bad save and the
        // missing sounds.
        Console.SetOut(console);
        LastLaunchGame? game = null;
        try
        {
            game = AtTitle();
            game.Press(SDL_SCANCODE_RETURN);                                  // NEW GAME: CONTINUE is greyed
            game.Press(SDL_SCANCODE_RETURN);                                  // slot 1 reads as empty: no asking
            Assert.IsType<IntroState>(game.CurrentState);
            game.Press(SDL_SCANCODE_ESCAPE);
            Assert.IsType<PlayState>(game.CurrentState);
            // With the dummy audio driver and no sound files, no music player is left current.
            Assert.Null(MusicPlayer.Current);
        }
        finally
        {
            Console.SetOut(stdout);
            game?.Stop();
        }
        // After Stop, slot 1 has been rewritten as a version 1 save at the start room, with no
        // .tmp file left beside it.
        using var save = JsonDocument.Parse(File.ReadAllText(SaveSlots.FileFor(1)));
        Assert.Equal(1, save.RootElement.GetProperty("Version").GetInt32());
        Assert.Equal(LastLaunchGame.StartRoom, save.RootElement.GetProperty("Level").GetString());
        Assert.False(File.Exists(SaveSlots.FileFor(1) + ".tmp"));
        Assert.Contains("Could not read save slot 1", console.ToString());
        Assert.Contains("Sound sounds/electricspark.wav is not in Assets; it will be silent.", console.ToString());
        Assert.Contains("Sounds hooked up but not in Assets/sounds yet", console.ToString());
    }
}
