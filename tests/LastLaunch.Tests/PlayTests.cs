/*
 * Plays the shipped rooms through the real PlayState with held and pressed keys, then checks
 * characters, doors, lifts, terminals, hazards, saves and the move from one room to the next.
 * PlayRun starts a slot 1 run straight into PlayState and reads its private fields by reflection,
 * such as _room, _wren, _hollis and _toast. Place turns map cells into feet positions, so each
 * test names a spot by its cell. Keys held in the shared SimulatedKeyboardSource stay down until
 * SetAllKeysUp, and Hold and HoldUntil release them and run one more tick, so the next input
 * starts with all keys up. Each test stops the game in finally, which also shuts the renderer
 * down.
 */
using System.Drawing;
using System.Reflection;
using ELVIRO;
using Xunit;
using K = SDL2.SDL.SDL_Scancode;

namespace LastLaunch.Tests;

/// <summary>
/// The play jobs, each on the shipped rooms through the real PlayState, with the keys the
/// player presses. vault_01 has three decks: the bottom one (floor at y 232) left to right,
/// the middle one (168) right to left, the top one (104) left to right up to the exit
/// platform (48); a map cell (column, row) has its floor at (row + 1) * 8.
/// </summary>
public class PlayTests
{
    [Fact]
    public void ANewGameFromTheTitleOpensTheVault_PPausesIt_EscLeavesForTheTitle()
    {
        Headless.ClearData();
        var game = FrontEndTests.AtTitle();
        try
        {
            game.Press(K.SDL_SCANCODE_RETURN);   // NEW GAME
            game.Press(K.SDL_SCANCODE_RETURN);   // slot 1
            game.Press(K.SDL_SCANCODE_ESCAPE);   // skips the intro
            var play = Assert.IsType<PlayState>(game.CurrentState);
            Assert.Equal("THE CRYO VAULT", play.Room().Name);
            Assert.Equal(play.Room().WrenStart, PlayRun.Feet(play.Wren()));
            // Slot 1's save on disk already names the first vault as soon as the new game starts.
            Assert.Equal(PlayRun.Vault1, SaveSlots.Read(1, out _)!.Level);

            // While paused, PlayTicks does not move over 30 ticks; after the second P it advances
            // again.
            game.Press(K.SDL_SCANCODE_P);
            long ticks = Progress.Current!.PlayTicks;
            game.Tick(30);
            Assert.Equal(ticks, Progress.Current.PlayTicks);
            game.Press(K.SDL_SCANCODE_P);
            game.Tick(30);
            Assert.True(Progress.Current.PlayTicks > ticks);
            game.Press(K.SDL_SCANCODE_ESCAPE);
            Assert.IsType<TitleState>(game.CurrentState);
        }
        finally { game.Stop(); }
    }

    [Fact]
    public void WrenRunsJumpsClimbsTheLadderAndCrawls_TabHandsTheKeysToHol15()
    {
        var (game, play) = PlayRun.Start();
        try
        {
            Character wren = play.Wren(), hollis = play.Hollis();
            int x = wren.X, y = wren.Y;
            // Fifteen ticks of D move Wren more than 10 px. Ten ticks of SPACE lift her more than
            // 20 px, and she is back on the ground within 60 ticks.
            game.Hold(15, K.SDL_SCANCODE_D);
            Assert.True(wren.X > x + 10);
            game.Hold(10, K.SDL_SCANCODE_SPACE);
            Assert.True(wren.Y < y - 20);
            Assert.True(game.TickUntil(() => wren.OnGround, 60));

            // Place(16, 20) puts her feet at (132, 168) on the middle deck; W is held until her
            // feet rest on the top deck floor, (12 + 1) × 8 = 104.
            wren.Place(16, 20);   // the foot of the ladder up to the top deck
            Assert.True(game.HoldUntil(() => wren.OnGround && PlayRun.Feet(wren).Y == 104, 120, K.SDL_SCANCODE_W));

            wren.Place(6, 20);    // in front of the crawlspace
            game.Hold(90, K.SDL_SCANCODE_S, K.SDL_SCANCODE_A);
            // After crawling left, X below 40 means she passed under the crawlspace's low ceiling
            // while crouched.
            Assert.True(wren.Crouching && wren.X < 5 * 8);

            // TAB hands control to Hollis, so A moves him and leaves Wren where she was.
            game.Press(K.SDL_SCANCODE_TAB);
            x = wren.X;
            int hx = hollis.X;
            game.Hold(20, K.SDL_SCANCODE_A);
            Assert.Equal(x, wren.X);
            Assert.True(hollis.X < hx - 5);
        }
        finally { game.Stop(); }
    }

    [Fact]
    public void WrenPicksUpThePistolAndShootsTheGuard_HealsWithTheMedPatch_DropsWithL()
    {
        var (game, play) = PlayRun.Start();
        try
        {
            Character wren = play.Wren();
            Room room = play.Room();
            // Place(12, 28) puts her feet at (100, 232) on the bottom deck; walking right over the
            // pistol picks it up and adds 50 to the score.
            wren.Place(12, 28);
            game.Hold(20, K.SDL_SCANCODE_D);
            Assert.Equal(ItemKind.ArcPistol, wren.Inventory.SelectedItem);
            Assert.Equal(50, Progress.Current!.Score);

            wren.Place(20, 20);   // facing the guard on the middle deck
            Assert.True(game.HoldUntil(() => !room.Sentinels.Exists(s => s.Kind == SentinelKind.Guard), 200, K.SDL_SCANCODE_J));
            // Shooting the guard with J raises the score from 50 to 250.
            Assert.Equal(250, Progress.Current.Score);

            wren.Health = 50f;
            wren.Place(6, 20);
            game.Hold(90, K.SDL_SCANCODE_S, K.SDL_SCANCODE_A);   // crawls to the med patch
            Assert.Equal(ItemKind.MedPatch, wren.Inventory.SelectedItem);
            game.Press(K.SDL_SCANCODE_J);
            // From 50 health, the med patch heals to 90 and is used up.
            Assert.Equal(90f, wren.Health);
            Assert.False(wren.Inventory.Has(ItemKind.MedPatch));

            // Q moves the selection back to the pistol, so L drops the pistol, which then appears
            // among the room's items.
            game.Press(K.SDL_SCANCODE_Q);   // back to the pistol
            game.Press(K.SDL_SCANCODE_L);
            Assert.False(wren.Inventory.Has(ItemKind.ArcPistol));
            Assert.Contains(room.Items, i => i.Kind == ItemKind.ArcPistol);
        }
        finally { game.Stop(); }
    }

    [Fact]
    public void TheVaultDoorRefusesWrenWithoutTheRedPassAndOpensWithIt_TheHallDoorOpensAndShuts()
    {
        var (game, play) = PlayRun.Start();
        try
        {
            Character wren = play.Wren();
            Door vault = play.Room().Doors.Find(d => d.Name == "vault")!, hall = play.Room().Doors.Find(d => d.Name == "hall")!;
            wren.Place(32, 20);
            // One tick runs at the new spot before W, so the door sees Wren in front of it.
            game.Tick();
            game.Press(K.SDL_SCANCODE_W);
            Assert.True(vault.Locked);
            Assert.Equal("LOCKED: NEEDS THE RED KEY PASS", play.Get<string>("_toast"));

            wren.Place(45, 20);
            game.Hold(20, K.SDL_SCANCODE_D);   // over the red pass
            wren.Place(32, 20);
            game.Tick();
            game.Press(K.SDL_SCANCODE_W);
            Assert.False(vault.Locked);
            Assert.Equal(150, Progress.Current!.Score);
            game.Hold(60, K.SDL_SCANCODE_A);
            // Holding A for 60 ticks takes her left of x 30 × 8 = 240, through the opened doorway.
            Assert.True(wren.X < 30 * 8);      // through the doorway

            wren.Place(28, 28);
            game.Tick();
            game.Press(K.SDL_SCANCODE_W);
            // Each press toggles the hall door, and 40 ticks let it finish opening or shutting
            // before its state is checked.
            game.Tick(40);
            Assert.True(hall.IsOpen);
            game.Press(K.SDL_SCANCODE_W);
            game.Tick(40);
            Assert.True(hall.IsClosed);
        }
        finally { game.Stop(); }
    }

    [Fact]
    public void TheManualLiftGoesOnAPress_TheAutomaticOnItsOwn_TheLockedOneOnlyWithTheBluePass()
    {
        var (game, play) = PlayRun.Start();
        try
        {
            Character wren = play.Wren();
            wren.Place(54, 28);
            game.Tick();
            game.Press(K.SDL_SCANCODE_W);
            // The manual lift at the bottom deck starts on W and carries Wren up to the middle
            // deck floor at 168.
            Assert.True(game.TickUntil(() => wren.OnGround && PlayRun.Feet(wren).Y == 168, 120));

            wren.Place(8, 20);
            // The automatic lift at column 8 carries her up to 104 with no key pressed, within 600
            // ticks.
            Assert.True(game.TickUntil(() => wren.OnGround && PlayRun.Feet(wren).Y == 104, 600));

            wren.Place(46, 12);
            game.Tick();
            game.Press(K.SDL_SCANCODE_W);
            Assert.Equal("LIFT LOCKED: NEEDS THE BLUE KEY PASS", play.Get<string>("_toast"));
            game.Tick(60);
            // With the lift locked, 60 ticks later she is still at 104.
            Assert.Equal(104, PlayRun.Feet(wren).Y);

            wren.Place(31, 12);
            game.Hold(15, K.SDL_SCANCODE_D);   // over the blue pass
            wren.Place(46, 12);
            game.Tick();
            // With the blue pass, the first W unlocks the lift and the second rides it up to the
            // exit platform at 48.
            game.Press(K.SDL_SCANCODE_W);
            Assert.Equal("LIFT UNLOCKED", play.Get<string>("_toast"));
            game.Press(K.SDL_SCANCODE_W);
            Assert.True(game.TickUntil(() => wren.OnGround && PlayRun.Feet(wren).Y == 48, 120));
        }
        finally { game.Stop(); }
    }

    [Fact]
    public void OnlyHol15WorksTerminals_OneCutsTheBarriers_TheOtherStepsTheBelt()
    {
        var (game, play) = PlayRun.Start();
        try
        {
            Character wren = play.Wren(), hollis = play.Hollis();
            ShockCircuit gallery = play.Room().ShockCircuits.Single(c => c.Name == "gallery");
            wren.Place(34, 12);
            hollis.Place(35, 12);
            game.Tick();
            // Wren pressing W at the terminal only sets the toast; the gallery barrier stays
            // powered until Hollis links after TAB.
            game.Press(K.SDL_SCANCODE_W);
            Assert.True(gallery.Powered);
            Assert.Equal("ONLY HOL-15 CAN LINK TO A TERMINAL (TAB SWAPS)", play.Get<string>("_toast"));
            game.Press(K.SDL_SCANCODE_TAB);
            game.Press(K.SDL_SCANCODE_W);
            Assert.False(gallery.Powered);
            // The link leaves Hollis's battery at 95.
            Assert.Equal(95f, hollis.Battery);
            game.Press(K.SDL_SCANCODE_TAB);
            game.Hold(60, K.SDL_SCANCODE_D);   // Wren through where the barrier stood
            // After the barrier is cut, Wren walks past x 39 × 8 = 312 and is not downed.
            Assert.True(wren.X > 39 * 8 && !wren.Down);

            wren.Place(38, 20);   // on the belt, which runs left
            hollis.Place(42, 20);
            int x = wren.X;
            game.Tick(10);
            // The belt carries Wren more than 15 px left in 10 ticks with no key held.
            Assert.True(wren.X < x - 15);
            game.Press(K.SDL_SCANCODE_TAB);
            // Hollis's first W stops the belt, so Wren stays put; his second W makes it carry her
            // more than 15 px right.
            game.Press(K.SDL_SCANCODE_W);
            x = wren.X;
            game.Tick(10);
            Assert.Equal(x, wren.X);
            game.Press(K.SDL_SCANCODE_W);
            x = wren.X;
            game.Tick(10);
            Assert.True(wren.X > x + 15);
        }
        finally { game.Stop(); }
    }

    [Fact]
    public void APowerCellRechargesHol15_TheJunkChuteDropsOnHim()
    {
        var (game, play) = PlayRun.Start();
        try
        {
            Character wren = play.Wren(), hollis = play.Hollis();
            hollis.Battery = 50f;
            wren.Place(46, 28);
            // Wren touching the cell raises Hollis's battery from 50 to 85 and the score to 50.
            game.Hold(20, K.SDL_SCANCODE_D);   // Wren touches the cell
            Assert.Equal(85f, hollis.Battery);
            Assert.Equal(50, Progress.Current!.Score);

            hollis.Battery = 50f;
            hollis.Place(44, 20);   // under the chute
            game.Press(K.SDL_SCANCODE_TAB);
            // The chute's effect is checked only as the battery moving more than 5 away from 50,
            // within 400 ticks.
            Assert.True(game.TickUntil(() => Math.Abs(hollis.Battery - 50f) > 5f, 400));
        }
        finally { game.Stop(); }
    }

    [Fact]
    public void LavaBurnsWrenAndTakesHol15_SteamScalds_ALiveBarrierPutsWrenDown()
    {
        var (game, play) = PlayRun.Start();
        try
        {
            Character wren = play.Wren(), hollis = play.Hollis();
            wren.Place(40, 28);
            game.Hold(20, K.SDL_SCANCODE_D);
            // Lava costs Wren 35 health, from 100 to 65, and puts her back left of column 40.
            Assert.Equal(65f, wren.Health);
            Assert.True(wren.X < 40 * 8);   // put back where it is safe

            hollis.Battery = 50f;
            hollis.Place(40, 28);
            game.Press(K.SDL_SCANCODE_TAB);
            game.Hold(30, K.SDL_SCANCODE_D);
            // Hollis entering lava goes back to his start with a full battery, and the respawn is
            // counted.
            Assert.Equal(play.Room().HollisStart, PlayRun.Feet(hollis));
            Assert.Equal(100f, hollis.Battery);
            Assert.Equal(1, Progress.Current!.HollisRespawns);

            wren.Place(24, 28);   // on the floor vent
            Assert.True(game.TickUntil(() => wren.Health < 65f, 400));
            // The vent scalds once within 400 ticks, taking 12, from 65 to 53.
            Assert.Equal(53f, wren.Health);

            // Control has been with Hollis since the earlier TAB; this TAB gives it back to Wren
            // before she walks into the live barrier.
            game.Press(K.SDL_SCANCODE_TAB);
            wren.Place(37, 12);
            Assert.True(game.HoldUntil(() => wren.Down, 90, K.SDL_SCANCODE_D));
        }
        finally { game.Stop(); }
    }

    [Fact]
    public void TheVaultsQuakesFlipTheCrawlers_ItsEvacuationAlarmSoundsAgainLater()
    {
        // The variable is set before the run starts and cleared in finally, so the next PlayState
        // starts with it unset.
        Environment.SetEnvironmentVariable("LASTLAUNCH_QUAKE_SOON", "1");
        var (game, play) = PlayRun.Start();
        try
        {
            Assert.True(game.TickUntil(() => play.Room().Crawlers.Exists(c => c.Flipped), 300));
            // The debris list is read from the private field of the private _quakes object, and is
            // watched for a falling rock.
            var debris = (List<Debris>)typeof(Quakes).GetField("_debris", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(play.Get<Quakes>("_quakes"))!;
            Assert.True(game.TickUntil(() => debris.Exists(d => d.Falling), 150));   // rock falls from the roof
            game.Tick(60);
            Assert.True(play.Get<int>("_evacWait") > 300);   // it sounded at 300 ticks and waits 45-75 s now
        }
        finally
        {
            Environment.SetEnvironmentVariable("LASTLAUNCH_QUAKE_SOON", null);
            game.Stop();
        }
    }

    [Fact]
    public void ACrawlerHurtsWren_EachKindOfSentinelSeesHerChasesAndHurts()
    {
        var (game, play) = PlayRun.Start();
        try
        {
            Character wren = play.Wren();
            Room room = play.Room();
            // Meet puts Wren's feet under the middle of an enemy on the given floor, at full
            // health, and waits up to 200 ticks for her to be hurt.
            void Meet(Rectangle enemy, int floorY)
            {
                wren.Health = 100f;
                wren.PlaceFeetAt(new Point(enemy.X + enemy.Width / 2, floorY));
                Assert.True(game.TickUntil(() => wren.Health < 100f, 200));
            }
            Meet(room.Crawlers[0].Bounds, 232);
            // A crawler's hit costs 20.
            Assert.Equal(80f, wren.Health);
            foreach (Sentinel s in room.Sentinels.ToList())
            {
                game.Tick(100);   // past the grace after a hit
                // Drones are met on the top deck floor, 104; other sentinels are met at the bottom
                // of their own bounds.
                Meet(s.Bounds, s.Kind == SentinelKind.Drone ? 104 : s.Bounds.Bottom);
                Assert.True(game.TickUntil(() => s.Chasing, 60));
            }
        }
        finally { game.Stop(); }
    }

    [Fact]
    public void BothAtTheSavePointSaveTheSlot_WrenDownComesBackThere_ContinueResumesThere()
    {
        var (game, play) = PlayRun.Start();
        // The save point is read before try because the second game below checks where it put
        // Wren.
        SavePoint point = play.Room().SavePoints.Single();
        try
        {
            Character wren = play.Wren(), hollis = play.Hollis();
            wren.Place(34, 28);
            // Wren alone on the save point records no checkpoint; after Hollis joins and 2 ticks
            // pass, slot 1 names this save point.
            game.Tick(2);
            Assert.Null(SaveSlots.Read(1, out _)!.Checkpoint);
            hollis.Place(34, 28);
            game.Tick(2);
            Assert.Equal(point.Id, SaveSlots.Read(1, out _)!.Checkpoint!.SavePoint);
            // XDG_CONFIG_HOME is ConfigHome, so the save lands under its LastLaunch folder.
            Assert.True(File.Exists(Path.Combine(Headless.ConfigHome, "LastLaunch", "save1.json")));   // in the data folder

            wren.Place(37, 12);
            game.Hold(20, K.SDL_SCANCODE_D);   // into the live barrier
            Assert.True(wren.Down);
            // 185 ticks after being downed, Wren is back at the save point with full health.
            game.Tick(185);
            Assert.Equal(point.Feet, PlayRun.Feet(wren));
            Assert.Equal(100f, wren.Health);
        }
        finally { game.Stop(); }

        // AtTitle does not clear data, so the new game finds the slot saved above.
        game = FrontEndTests.AtTitle();
        try
        {
            game.Press(K.SDL_SCANCODE_RETURN);   // CONTINUE
            game.Press(K.SDL_SCANCODE_RETURN);   // the saved slot
            var again = Assert.IsType<PlayState>(game.CurrentState);
            // Continuing places Wren 5 px left of the save point's feet.
            Assert.Equal(new Point(point.Feet.X - 5, point.Feet.Y), PlayRun.Feet(again.Wren()));
        }
        finally { game.Stop(); }
    }

    [Fact]
    public void AStoryPageHoldsPlayUntilEnter()
    {
        var (game, play) = PlayRun.Start();
        try
        {
            Character wren = play.Wren();
            StoryMarker wake = play.Room().Stories.Single(s => s.TextId == "vault_wake");
            game.Tick(121);   // the room's name has gone
            wren.Place(6, 28);
            // D is held down through TickUntil, so walking onto the marker opens the story page
            // with the key still pressed.
            Headless.Keys.SetKey(K.SDL_SCANCODE_D, true);
            Assert.True(game.TickUntil(() => wake.Seen, 30));
            long ticks = Progress.Current!.PlayTicks;
            int x = wren.X;
            game.Tick(30);
            // While the page is open, PlayTicks and Wren's X stay put even though D is held.
            Assert.Equal(ticks, Progress.Current.PlayTicks);
            Assert.Equal(x, wren.X);
            Headless.Keys.SetAllKeysUp();
            // Keys are released first, then RETURN is pressed up to five times, stopping as soon
            // as play resumes.
            for (int i = 0; i < 5 && Progress.Current.PlayTicks == ticks; i++) game.Press(K.SDL_SCANCODE_RETURN);
            game.Tick(10);
            Assert.True(Progress.Current.PlayTicks > ticks);
        }
        finally { game.Stop(); }
    }

    [Fact]
    public void BothAtTheHatchClearTheVaultIntoTheLaunchBay_WhoseExitEndsTheGame()
    {
        var (game, play) = PlayRun.Start();
        try
        {
            Character wren = play.Wren(), hollis = play.Hollis();
            wren.Place(34, 28);
            hollis.Place(34, 28);
            // Two ticks on the save point make its checkpoint the last one saved in the vault.
            game.Tick(2);   // the save point on the way
            hollis.Place(35, 12);
            game.Press(K.SDL_SCANCODE_TAB);
            // Hollis at (35, 12) uses the terminal that cuts the barrier by the hatch.
            game.Press(K.SDL_SCANCODE_W);   // cuts the barrier by the hatch
            wren.Place(55, 5);
            game.Tick(2);
            // Wren alone at the hatch scores nothing; with Hollis there too, clearing the vault
            // gives 1000.
            Assert.Equal(0, Progress.Current!.Score);   // not without HOL-15
            hollis.Place(55, 5);
            game.Tick(2);
            Assert.Equal(1000, Progress.Current.Score);

            var log = new StringWriter();
            var console = Console.Out;
            // Console output is captured during the room change to check that no "The save is at"
            // line is printed.
            Console.SetOut(log);
            try { game.Press(K.SDL_SCANCODE_RETURN); }
            finally { Console.SetOut(console); }
            Assert.DoesNotContain("The save is at", log.ToString());   // the vault's checkpoint stays behind
            var bay = Assert.IsType<PlayState>(game.CurrentState);
            Assert.NotSame(play, bay);
            Assert.Equal("THE LAUNCH BAY", bay.Room().Name);
            // After the change, slot 1's level is the second room.
            Assert.Equal("rooms/vault_02.tilemap.json", SaveSlots.Read(1, out _)!.Level);
            bay.Wren().Place(36, 10);
            bay.Hollis().Place(36, 10);
            game.Tick(2);
            // Both at the bay's exit, RETURN ends the game on the title, and slot 1 is marked
            // completed.
            game.Press(K.SDL_SCANCODE_RETURN);
            Assert.IsType<TitleState>(game.CurrentState);
            Assert.True(SaveSlots.Read(1, out _)!.Completed);
        }
        finally { game.Stop(); }
    }
}

/// <summary>A run on slot 1 started as the slot screen starts one, what the tests need of its PlayState, and held keys.</summary>
static class PlayRun
{
    public const string Vault1 = "rooms/vault_01.tilemap.json";

    /// <summary>
    /// The run starts with cleared data, gets a new slot 1 run, and is switched straight to
    /// Screen.Play, skipping title, slot screen and intro.
    /// </summary>
    public static (LastLaunchGame Game, PlayState Play) Start()
    {
        Headless.ClearData();
        var game = Headless.Start();
        Progress.Current = Progress.NewRun(1, Vault1);
        game.ChangeGameState(Screen.Play, null, "Play");
        return (game, Assert.IsType<PlayState>(game.CurrentState));
    }

    /// <summary>
    /// Reads a private instance field of PlayState by name; a misspelt name makes GetField return
    /// null, and the call then throws.
    /// </summary>
    public static T Get<T>(this PlayState play, string field) =>
        (T)typeof(PlayState).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(play)!;

    public static Room Room(this PlayState play) => play.Get<Room>("_room");
    public static Character Wren(this PlayState play) => play.Get<Character>("_wren");
    public static Character Hollis(this PlayState play) => play.Get<Character>("_hollis");

    /// <summary>Feet on the floor of a map cell, as PlayState places them.</summary>
    public static void Place(this Character c, int column, int row) => c.PlaceFeetAt(new Point(column * 8 + 4, (row + 1) * 8));

    /// <summary>
    /// The feet point is the middle of the bottom edge; Place puts it at (column × 8 + 4, (row + 1)
    /// × 8), so Place(12, 28) gives (100, 232).
    /// </summary>
    public static Point Feet(Character c) => new(c.X + c.Width / 2, c.Y + c.Height);

    public static void Hold(this GameBase game, int ticks, params K[] keys)
    {
        // Every listed key is held for the given ticks, then all keys are released and one more
        // tick runs.
        foreach (K key in keys) Headless.Keys.SetKey(key, true);
        game.Tick(ticks);
        Headless.Keys.SetAllKeysUp();
        game.Tick();
    }

    public static bool TickUntil(this GameBase game, Func<bool> done, int most)
    {
        // done is checked before each tick and once more after the loop; if it already holds, no
        // tick runs and the result is true.
        for (int i = 0; i < most && !done(); i++) game.Tick();
        return done();
    }

    public static bool HoldUntil(this GameBase game, Func<bool> done, int most, K key)
    {
        // The key stays down until done holds or most ticks pass; the result says which happened,
        // and one release tick follows either way.
        Headless.Keys.SetKey(key, true);
        bool reached = game.TickUntil(done, most);
        Headless.Keys.SetAllKeysUp();
        game.Tick();
        return reached;
    }
}
