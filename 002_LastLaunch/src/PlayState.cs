using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using ELVIRO;
using ELVIRO.Interfaces;
using SDL2;

namespace LastLaunch;

/// <summary>
/// The level being played: Wren and HOL-15 crossing the vault.
///
/// The room is a pixel grid, and everything in it is drawn in native pixels on a
/// W by H screen.
/// </summary>
public sealed class PlayState : BaseState
{
    private const int W = LastLaunchGame.PlayfieldWidth;
    private const int H = LastLaunchGame.PlayfieldHeight;
    private const int RoomBannerTicks = 120;
    private const int ClearedTicks = 240;
    /// <summary>How far the camera leads a character who is falling fast.</summary>
    private const float LookUp = -20f;
    /// <summary>
    /// This is added to the camera target's y. Negative keeps more of what is above on screen.
    /// </summary>
    private const float LookDown = 40f;

    private readonly Room _room;
    private readonly Character _wren;
    private readonly Character _hollis;
    private SentinelNav _nav;
    private readonly Quakes _quakes;
    private readonly Camera _camera = new Camera(W, H);
    private Character _active;
    private bool _coop;
    private bool _paused;
    private int _tick;
    private float _lookY = LookUp;
    /// <summary>
    /// Index 0 is Wren and 1 is HOL-15, matching the order of every walkers array here. The same
    /// holds for the respawn arrays below.
    /// </summary>
    private readonly Point[] _safeFeet = new Point[2];
    private readonly EffectSystem _effects = new EffectSystem();
    private readonly Random _random = new Random();
    private readonly List<Bolt> _bolts = new List<Bolt>();
    private bool _passUsedAtLift;
    private bool _storyNext;
    private readonly StoryPanel _story = new StoryPanel();
    // The run's score, time and save.
    private readonly Progress _progress;
    private readonly Point[] _respawnFeet = new Point[2];
    private readonly bool[] _respawnAtSavePoint = new bool[2];
    /// <summary>
    /// These are the ids present when the level loads. A save works out which are gone by comparing
    /// against them.
    /// </summary>
    private readonly HashSet<string> _enemyIds = new HashSet<string>();
    private bool _saved;
    private readonly List<(PointF Spot, string Text, int Age)> _popups =
        new List<(PointF, string, int)>();
    private int _evacWait = 300;                  // ticks until the next evacuation warning
    private const int PopupTicks = 60;
    // The camera zooms in a little when Wren comes near something of interest, and out
    // again once she is well clear of it. In co-op it zooms only as far as both still
    // fit on the screen with a margin round them.
    private const float ZoomIn = 1.2f;
    private const float ZoomNear = 28f;   // how near something must be to zoom in
    private const float ZoomFar = 48f;    // how far it must be to zoom out again
    private const float ZoomEase = 0.06f;
    /// <summary>
    /// This is the eased zoom. The camera gets a clamped copy.
    /// </summary>
    private float _zoom = 1f;
    private bool _zoomWanted;
    private const int ZoomCoopMargin = 24;
    /// <summary>
    /// The target is static, so every PlayState shares one, made on the first Render.
    /// </summary>
    private static RenderTarget _world;
    /// <summary>
    /// A value of -1 means not cleared. _downTick uses -1 the same way for "not down".
    /// </summary>
    private int _clearedTick = -1;
    private string _toast;
    private int _toastTicks;
    /// <summary>What the room draws, layer by layer, among the characters.</summary>
    private readonly List<IWorldDrawable> _drawables = new List<IWorldDrawable>();
    // How long Wren stays down before she is put back.
    private const int DownTicks = 180;
    private int _downTick = -1;
    private bool _resumed;

    public PlayState(object sender, object[] args) : base(sender, args)
    {
        // The level the run is on, or the start.
        if (Progress.Current == null)
        {
            // Slot 0 is a test run: its save points report that nothing is saved, and the banner
            // stays silent.
            Progress.Current = Progress.NewRun(0, LastLaunchGame.StartRoom);
        }
        _progress = Progress.Current;
        // A blank level name falls back to the start room.
        string levelName = string.IsNullOrWhiteSpace(_progress.Level) ? LastLaunchGame.StartRoom : _progress.Level;
        if (!GameAssets.Exists(levelName))
        {
            // A save from another build still loads, and says so, rather than
            // stopping here.
            Console.WriteLine($"The saved level {levelName} is not in this build of the game; starting at {LastLaunchGame.StartRoom}.");
            levelName = LastLaunchGame.StartRoom;
        }
        _room = Room.Load(levelName);
        _wren = Character.CreateWren();
        _hollis = Character.CreateHollis();

        _wren.PlaceFeetAt(_room.WrenStart);
        _hollis.PlaceFeetAt(_room.HollisStart);
        _safeFeet[0] = _room.WrenStart;
        _safeFeet[1] = _room.HollisStart;
        _respawnFeet[0] = _room.WrenStart;
        _respawnFeet[1] = _room.HollisStart;
        _nav = new SentinelNav(_room);
        // The enemies this level starts with; a save lists which of them are gone.
        foreach (var c in _room.Crawlers) _enemyIds.Add(c.Id);
        foreach (var s in _room.Sentinels) _enemyIds.Add(s.Id);

        // At the point saved, with health, kit and machines as they were; else the level
        // from the start.
        var cp = _progress.Checkpoint;
        // A checkpoint applies only to the level it was taken in, not to a fallback start room.
        // ApplyCheckpoint changes the room, so the short circuit keeps it from running otherwise.
        // It also fails when the save point has gone.
        _resumed = cp != null && levelName == _progress.Level && ApplyCheckpoint(cp);
        // A resumed level keeps the run's own level record and skips BeginLevel.
        if (!_resumed) _progress.BeginLevel(levelName, _room.Name);
        _saved = _progress.Slot >= 1;
        // The number is read with the invariant culture, so "50.5" parses the same everywhere. The
        // battery is kept within 0 to 100.
        if (float.TryParse(Environment.GetEnvironmentVariable("LASTLAUNCH_HOLLIS_BATTERY"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out float battery))
            _hollis.Battery = Math.Clamp(battery, 0f, 100f);
        if (float.TryParse(Environment.GetEnvironmentVariable("LASTLAUNCH_WREN_HEALTH"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out float health))
            _wren.Health = Math.Clamp(health, 1f, Character.MaxHealth);   // a test run can start her hurt
        _active = _wren;
        Music.PlayTheme(0.36f);
        _quakes = Quakes.For(_room, _room.QuakeSetting);
        // Only the exact value "1" brings the first quake forward.
        if (_quakes != null && Environment.GetEnvironmentVariable("LASTLAUNCH_QUAKE_SOON") == "1")
            _quakes.StartSoon();

        _camera.SetBounds(_room.PixelWidth, _room.PixelHeight);
        _camera.Smoothing = 0.12f;
        _camera.DeadZoneWidth = 16f;
        // Tall enough that walking round the vault does not drag the screen, only
        // climbing and falling does.
        _camera.DeadZoneHeight = 32f;
        _camera.LookAhead = 32f;
        _camera.LookAheadSmoothing = 0.04f;
        // JumpTo comes after SetBounds, so the view starts on the characters instead of easing in
        // from elsewhere.
        _camera.JumpTo(CameraTarget().X, CameraTarget().Y);
    }

    public override void Initialize() { }
    public override void Terminate() { }

    private Character Other => _active == _wren ? _hollis : _wren;

    /// <summary>The one under control in solo; the point between the two in co-op.</summary>
    private PointF CameraTarget()
    {
        if (!_coop) return _active.Center;
        var a = _wren.Center;
        var b = _hollis.Center;
        return new PointF((a.X + b.X) / 2f, (a.Y + b.Y) / 2f);
    }

    /// <summary>A rectangle in the room, in screen pixels at the current zoom.</summary>
    private Rectangle OnScreen(Rectangle room)
    {
        float zoom = _camera.Zoom;
        // Floor on the corner and Ceiling on the size cover every screen pixel the rectangle
        // touches.
        int x = (int)Math.Floor((room.X - _camera.VisibleX) * zoom);
        int y = (int)Math.Floor((room.Y - _camera.VisibleY) * zoom);
        return new Rectangle(x, y, (int)Math.Ceiling(room.Width * zoom), (int)Math.Ceiling(room.Height * zoom));
    }

    /// <summary>Where a story page must not cover: whoever the camera follows.</summary>
    private Rectangle StoryKeepClear()
    {
        var first = OnScreen(_coop ? _wren.Bounds : _active.Bounds);
        return _coop ? Rectangle.Union(first, OnScreen(_hollis.Bounds)) : first;
    }

    private void UpdateZoom()
    {
        // With no target made yet, zoom is allowed. Once made, it needs the target to be
        // available.
        bool canZoom = _world == null || _world.IsAvailable;
        bool watchingWren = _coop || _active == _wren;
        float wanted = 1f;
        if (canZoom && watchingWren && _downTick < 0 && _clearedTick < 0)
        {
            float nearest = NearestInteresting(_wren.Bounds);
            // This is hysteresis: zoom in at 28 px or nearer and stay in until past 48 px. Between
            // the two, the current choice holds.
            _zoomWanted = _zoomWanted ? nearest <= ZoomFar : nearest <= ZoomNear;
            if (_zoomWanted) wanted = ZoomIn;
        }
        else
        {
            _zoomWanted = false;
        }

        if (_coop && wanted > 1f)
        {
            var both = Rectangle.Union(_wren.Bounds, _hollis.Bounds);
            // Example: both span 200 by 100 px. Then fitX = 384 / 248 ≈ 1.55 and fitY = 216 / 148
            // ≈ 1.46, so the full 1.2 fits. At 300 wide, fitX ≈ 1.10 and the zoom is held there.
            // It never goes below 1.
            float fitX = (float)W / (both.Width + 2 * ZoomCoopMargin);
            float fitY = (float)H / (both.Height + 2 * ZoomCoopMargin);
            wanted = Math.Max(1f, Math.Min(wanted, Math.Min(fitX, fitY)));
        }

        // The zoom closes 6% of the gap a tick and snaps once within 0.002.
        _zoom += (wanted - _zoom) * ZoomEase;
        if (Math.Abs(wanted - _zoom) < 0.002f) _zoom = wanted;
        _camera.Zoom = Math.Clamp(_zoom, 1f, 8f);
    }

    /// <summary>The distance from a rectangle to the nearest item, cell, door, lift or save point.</summary>
    private float NearestInteresting(Rectangle who)
    {
        float best = float.MaxValue;
        void Check(Rectangle thing)
        {
            // This is the gap between the two rectangles, 0 when they overlap.
            float dx = Math.Max(0, Math.Max(thing.Left - who.Right, who.Left - thing.Right));
            float dy = Math.Max(0, Math.Max(thing.Top - who.Bottom, who.Top - thing.Bottom));
            best = Math.Min(best, (float)Math.Sqrt(dx * dx + dy * dy));
        }

        foreach (var item in _room.Items) Check(item.Bounds);
        foreach (var cell in _room.PowerCells)
            if (!cell.Collected && !cell.Gone) Check(cell.Bounds);
        foreach (var door in _room.Doors)
            foreach (var panel in door.Panels) Check(panel);
        foreach (var lift in _room.Lifts)
            foreach (var panel in lift.Panels) Check(panel);
        foreach (var point in _room.SavePoints) Check(point.Area);
        // With nothing of interest, this stays float.MaxValue and never zooms in.
        return best;
    }

    public override void GameLogic(object sender, SDL.SDL_Event e)
    {
        if (Controls.Back)
        {
            RaiseStateEvent(this, new StateEventArgs(StateStatusCodes.ExitedNormally, Screen.Title, new object[] { "Title" }));
            return;
        }

        // Turning a story page is checked first, so that the same key does not also
        // pause the game.
        _storyNext = _story.Showing && _tick >= RoomBannerTicks && !_paused
            && (_story.Pauses ? Controls.StoryNextPaused : Controls.StoryNext);
        if (Controls.Pause && !_storyNext)
        {
            _paused = !_paused;
            Sfx.Play("pause");
            Music.SetLevel(_paused ? 0.2f : 0.36f);
        }
        if (_paused) return;

        // A story page that pauses the game holds everything but the page itself.
        if (_story.Pauses && _tick >= RoomBannerTicks)
        {
            _story.Update(_storyNext);
            _story.Follow(StoryKeepClear(), H);
            return;
        }

        // _tick stands still while paused or held by a page, so timers based on it stop too. Play
        // time stops once the level is cleared.
        _tick++;
        if (_clearedTick < 0) _progress.PlayTicks++;

        // A number lifts off a little and goes, so that it does not stand in the way.
        for (int i = _popups.Count - 1; i >= 0; i--)
        {
            var pop = _popups[i];
            // Popups last 60 ticks and rise 0.35 px a tick, 21 px in all.
            if (pop.Age + 1 >= PopupTicks) _popups.RemoveAt(i);
            else _popups[i] = (new PointF(pop.Spot.X, pop.Spot.Y - 0.35f), pop.Text, pop.Age + 1);
        }

        // Down long enough: she is put back.
        if (_downTick >= 0 && _tick - _downTick > DownTicks) RespawnWren();

        if (_clearedTick >= 0)
        {
            // Confirm skips the rest of the 240-tick wait.
            if (_tick - _clearedTick > ClearedTicks || Controls.Confirm)
            {
                if (_room.Next != null)
                {
                    _progress.Level = _room.Next;
                    // The next level starts without a checkpoint. Progress.Current carries the run
                    // into the new PlayState.
                    _progress.Checkpoint = null;
                    RaiseStateEvent(this, new StateEventArgs(StateStatusCodes.ExitedNormally, Screen.Play, new object[] { "Play" }));
                }
                else
                {
                    // Only the last level saves here. Moving on between levels does not save.
                    _progress.Completed = true;
                    _progress.Checkpoint = null;
                    _progress.Save();
                    RaiseStateEvent(this, new StateEventArgs(StateStatusCodes.ExitedNormally, Screen.Title, new object[] { "Title" }));
                }
            }
            return;
        }

        if (Controls.ToggleCoop) _coop = !_coop;
        if (!_coop && Controls.Swap) _active = _active == _wren ? _hollis : _wren;

        // A null input leaves that character without control this tick.
        var wrenInput = _coop ? Controls.P1 : _active == _wren ? Controls.Solo : null;
        var hollisInput = _coop ? Controls.P2 : _active == _hollis ? Controls.Solo : null;

        // Sounds are heard from both in co-op, from the active one in solo.
        if (_coop) Sfx.SetListeners(new[] { _wren.Center, _hollis.Center });
        else Sfx.SetListeners(new[] { _active.Center });

        // Lifts, doors and terminals read input before the characters move. Lava, junk, power
        // cells and enemies act on where they have moved to.
        UpdateLifts(wrenInput, hollisInput);
        UpdateDoors(wrenInput, hollisInput);
        UpdateMachines(wrenInput, hollisInput);
        _wren.Update(wrenInput, _room);
        _hollis.Update(hollisInput, _room);
        UpdateLava();
        UpdateSavePoints();
        UpdateStories();
        UpdateJunk();
        _room.Update();
        UpdateSparks();
        UpdateShocks();
        UpdatePowerCells();
        _quakes?.Update(_camera, _effects, new[] { _wren, _hollis });
        UpdateWeapon();
        UpdateCrawlers();
        UpdateSentinels();
        UpdateEvacWarning();
        HardLandings();

        // The down moment is taken once. _downTick stays set until RespawnWren clears it.
        if (_wren.Down && _downTick < 0) { _downTick = _tick; Sfx.Play("wrendown"); }

        // Cleared only once both have reached the exit and Wren is not down.
        if (_downTick < 0 && InExit(_wren) && InExit(_hollis))
        {
            _clearedTick = _tick;
            Sfx.Play("levelclear");
            Score(1000, _wren.Center);
        }

        var target = CameraTarget();
        // Look-ahead follows the active one's speed as a share of its run speed. Co-op uses none.
        float lookAhead = _coop ? 0f : _active.VX / _active.RunSpeed;
        // Falling fast: the screen leads the fall, so that what is coming is on it;
        // back up as she slows or stands on the ground.
        bool falling = _coop ? Math.Max(_wren.VY, _hollis.VY) > 3f : _active.VY > 3f;
        // The lead moves at most 1.5 px a tick, so going from -20 to 40 takes 40 ticks.
        _lookY += Math.Clamp((falling ? LookDown : LookUp) - _lookY,
            -1.5f, 1.5f);
        UpdateZoom();
        _camera.Update(target.X, target.Y + _lookY, lookAhead);
    }

    /// <summary>
    /// Adds score to the run and shows it as a number lifting off where it was earned.
    /// </summary>
    private void Score(int points, PointF where)
    {
        _progress.Add(points);
        _popups.Add((where, "+" + points, 0));
    }

    private void Toast(string text)
    {
        _toast = text;
        _toastTicks = 100;
    }

    private bool InExit(Character c) => _room.Exit.HasValue && _room.Exit.Value.IntersectsWith(c.Bounds);

    public override void Render(object sender)
    {
        int sx = _camera.ScrollX;       // the pixel, in the room, at the top left corner
        int sy = _camera.ScrollY;

        if (_world == null) _world = new RenderTarget(W, H, false);
        // Zoomed in, the world is drawn off screen and scaled up as a whole. What sits
        // over it is drawn after, in plain pixels, so that the pixel font stays sharp.
        bool zoomed = _camera.Zoom > 1f && _world.Begin();
        DrawWorld(sx, sy);
        if (zoomed)
        {
            _world.End();
            _world.DrawZoomed(_camera);
        }
        // The HUD and overlays are drawn after, never through the zoomed target.
        DrawHud();
        DrawOverlays();
    }

    private void DrawOverlays()
    {
        if (_tick < RoomBannerTicks)
        {
            Fonts.Medium(_room.Name, W / 2, 40, Palette.Amber, true);
            // Whether this run is saved, and whether it carried on from a save point.
            if (_saved)
                Fonts.Small(_resumed ? "CARRYING ON FROM THE SAVE POINT" : "PROGRESS SAVED TO SLOT " + _progress.Slot,
                    W / 2, 58, Palette.Grey, true);
        }

        if (_downTick >= 0)
        {
            // Held just long enough to read before she is put back.
            Palette.Dim((byte)Math.Min(110, (_tick - _downTick) * 3));
            Fonts.Big("WREN IS DOWN", W / 2, 30, Palette.Red, true);
            Fonts.Small(_respawnAtSavePoint[0] ? "Back to the save point..." : "Back to the start...", W / 2, 66, Palette.White, true);
        }
        else if (_clearedTick >= 0)
        {
            Palette.Dim(120);
            Fonts.Big("LEVEL CLEARED", W / 2, 70, Palette.Amber, true);
            Fonts.Small("Wren and HOL-15 leave the vault.", W / 2, 110, Palette.White, true);
            Fonts.Small("SCORE " + _progress.Score.ToString("N0", CultureInfo.InvariantCulture), W / 2, 126, Palette.Amber, true);
            Fonts.Small("TIME " + GameTime.Clock(_progress.PlayTicks), W / 2, 140, Palette.White, true);
        }
        else if (InExit(_wren) != InExit(_hollis))
        {
            // One of the two is at the exit without the other.
            var laggard = InExit(_wren) ? _hollis : _wren;
            // The hint to press TAB shows only in solo, when the one left behind is not under
            // control.
            Fonts.Small(_coop || laggard == _active
                    ? $"{laggard.Name} MUST REACH THE EXIT TOO"
                    : $"TAB: BRING {laggard.Name} TO THE EXIT TOO",
                W / 2, 18, Palette.Amber, true);
        }

        if (_paused)
        {
            Palette.Dim(160);
            Fonts.Big("PAUSED", W / 2, 80, Palette.White, true);
            Fonts.Small("P: resume   ESC: title screen", W / 2, 120, Palette.Grey, true);
        }
    }

    private void DrawHud()
    {
        // Room height maps onto screen rows 18 to 208 of the scale.
        int Mark(float roomY) => 18 + (int)(190 * Math.Clamp(roomY / _room.PixelHeight, 0f, 1f));
        Fonts.Small(_coop ? "CO-OP" : "SOLO: " + _active.Name + "  (TAB swaps)", 4, 2, Palette.White);
        // Time played, at the top right.
        string clock = GameTime.Clock(_progress.PlayTicks);
        Fonts.Small(clock, W - 6 - Fonts.SmallWidth(clock), 2, Palette.White);
        // Two gauges either side of the four inventory slots: Wren's health on the left,
        // HOL-15's battery on the right.
        const int barW = 54;
        // Four 12 px slots at a pitch of 14 take 12 + 3 × 14 = 54 px, centred.
        int barX = (W - barW) / 2;             // where the four slots are drawn
        // Room between the slots and Wren's gauge.
        const int figureW = 40;
        int barY = H - 16;
        int barFill = barY + 3;
        int barTextY = barFill + 2 - Fonts.SmallHeight / 2;
        // Her 40 px gauge ends 10 px short of the slots.
        int wrenBar = barX - 10 - figureW;

        Fonts.Small("HP", wrenBar - 15, barTextY, Palette.Grey);
        Palette.Outline(wrenBar - 1, barFill - 1, 40 + 2, 7, Palette.Grey);
        // Ceiling shows any health above zero as at least one pixel. The battery gauge truncates,
        // so under 2.5 shows empty.
        int wrenFill = (int)Math.Ceiling(40f * Math.Clamp(_wren.Health, 0f, Character.MaxHealth) / Character.MaxHealth);
        // Red below a quarter of her health, flashing below a tenth.
        bool hurt = _wren.Health < 10f && _tick / 15 % 2 == 0;
        var wrenColor = _wren.Health < 25f ? (hurt ? Palette.ChargeDead : Palette.Red) : Palette.Wren;
        Palette.Fill(wrenBar, barFill, wrenFill, 5, wrenColor);

        int hollisBar = barX + barW + 10;
        Palette.Outline(hollisBar - 1, barFill - 1, 40 + 2, 7, Palette.Grey);
        int hollisFill = (int)(40f * Math.Clamp(_hollis.Battery, 0f, 100f) / 100f);
        Palette.Fill(hollisBar, barFill, hollisFill, 5, Character.ChargeColor(_hollis.Battery));
        Fonts.Small("BATT", hollisBar + 40 + 5, barTextY, Palette.Grey);

        Fonts.Small("SCORE " + _progress.Score.ToString("N0", CultureInfo.InvariantCulture), 6, barTextY, Palette.Amber);
        // How often each has been put back, hers first.
        string hollisRespawns = "H " + _progress.HollisRespawns;
        string wrenRespawns = "W " + _progress.WrenRespawns;
        int hollisRight = W - 14 - Fonts.SmallWidth(hollisRespawns);
        int wrenRight = hollisRight - 8 - Fonts.SmallWidth(wrenRespawns);
        Fonts.Small(wrenRespawns, wrenRight, barTextY, Palette.Wren);
        Fonts.Small(hollisRespawns, hollisRight, barTextY, Palette.Hollis);

        const int slotSize = 12;
        const int slotPitch = 14;
        int iconY = H - 16;
        for (int i = 0; i < 4; i++)
        {
            int cellX = barX + i * slotPitch;
            bool chosen = i == _wren.Inventory.Selected;
            // Translucent dark behind the slot, so that the icon reads against
            // the rubble and the lava rather than fighting them.
            Palette.FillTranslucent(cellX, iconY, slotSize, slotSize - 1, SDLColors.FromRgb(8, 10, 16, 150));
            Palette.Outline(cellX - 1, iconY - 1, slotSize + 2, slotSize + 1, chosen ? Palette.Amber : Palette.Grey);
            Inventory.DrawIcon(_wren.Inventory[i], cellX + 2, iconY + 2, _tick, _wren.Inventory.KeyOf(i));
        }
        // Name the selected one, so that its icons can be told one from the other.
        var selectedKind = _wren.Inventory.SelectedItem;
        if (selectedKind != ItemKind.None)
            Fonts.Small(Inventory.NameOf(selectedKind, _wren.Inventory.SelectedKey), W / 2, iconY - Fonts.SmallHeight - 3, Palette.Grey, true);

        // The open story page, over the world; the world dimmed behind it while the page
        // pauses the game.
        if (_tick >= RoomBannerTicks)
        {
            if (_story.Pauses)
                Palette.FillTranslucent(0, 0, W, H, SDLColors.FromRgb(0, 0, 0, 70));
            _story.Draw(W);
        }
        if (_toastTicks > 0)
        {
            // Below the page when the page sits at the top of the screen.
            bool onStory = _story.Showing && _tick >= RoomBannerTicks && _story.Top <= 30 + Fonts.SmallHeight + 2;
            Fonts.Small(_toast, W / 2, onStory ? _story.Bottom + 4 : 30, Palette.White, true);
        }

        // A thin scale down the right of the screen, with her, HOL-15 and the exit on it.
        if (_room.PixelHeight > H * 2)
        {
            const int scaleX = W - 6;
            Palette.Fill(scaleX, 18, 2, H - 26, Palette.Grey);
            if (_room.Exit.HasValue) Palette.Fill(scaleX - 2, Mark(_room.Exit.Value.Bottom) - 1, 6, 3, Palette.Exit);
            Palette.Fill(scaleX - 3, Mark(Other.Center.Y) - 1, 4, 3, Other.Color);
            Palette.Fill(scaleX - 3, Mark(_active.Center.Y) - 1, 4, 3, _active.Color);
        }
    }

    /// <summary>
    /// The world, layer by layer: what the room holds on each layer, with the characters,
    /// the quake debris, the shots, the effects and the score numbers in their own layers.
    /// </summary>
    private void DrawWorld(int sx, int sy)
    {
        Palette.Fill(0, 0, W, H, Palette.VaultBack);
        _room.Draw(sx, sy, _camera.VisibleX - sx, _camera.VisibleY - sy);
        _room.CollectDrawables(_drawables);
        var cx = new DrawContext(sx, sy, W, H, _tick);
        foreach (var layer in DrawLayers.InOrder)
        {
            // For each layer, the room's drawables come before the characters, debris, bolts,
            // effects or popups of that layer.
            foreach (var i in _drawables)
                if (i.DrawsOn(layer)) i.Draw(layer, cx);
            switch (layer)
            {
                case DrawLayer.Characters:
                    // The one under control is drawn on top.
                    (_active == _wren ? _hollis : _wren).Draw(sx, sy, false);
                    _active.Draw(sx, sy, !_coop);
                    break;
                case DrawLayer.Debris:
                    _quakes?.Draw(sx, sy);
                    break;
                case DrawLayer.Projectiles:
                    foreach (var b in _bolts) b.Draw(sx, sy);
                    break;
                case DrawLayer.Effects:
                    _effects.Draw(sx, sy);
                    break;
                case DrawLayer.Popups:
                    foreach (var (spot, text, age) in _popups)
                        if (age <= 45 || age / 3 % 2 != 0)
                            Fonts.Small(text, (int)spot.X - sx, (int)spot.Y - sy - Fonts.SmallHeight, Palette.Amber, true);
                    break;
            }
        }
    }

    /// <summary>
    /// A save point sets where each character comes back, and saves once both have passed it.
    /// </summary>
    private void UpdateSavePoints()
    {
        var walkers = new[] { _wren, _hollis };
        foreach (var point in _room.SavePoints)
        {
            point.Update();
            for (int i = 0; i < 2; i++)
            {
                var c = walkers[i];
                // A character who is down sets no respawn point.
                if (c.Down || !c.Bounds.IntersectsWith(point.Area)) continue;
                _respawnFeet[i] = point.Feet;   // where they come back once lost
                _respawnAtSavePoint[i] = true;
                // The respawn point updates on every touch. The sound and the hint play only on
                // the first.
                if (i == 0 ? point.WrenTouched : point.HollisTouched) continue;
                if (i == 0) point.WrenTouched = true; else point.HollisTouched = true;
                Sfx.PlayAt("menuselect", new PointF(point.Feet.X, point.Feet.Y - 16));
                if (!point.HasSaved && (!point.WrenTouched || !point.HollisTouched))
                {
                    var other = walkers[1 - i];
                    Toast($"SAVE POINT: {other.Name} MUST PASS IT TOO");
                }
            }
            // Each point saves once, and only after both have touched it. Given that HasSaved is
            // false at this point, the last test is just !HollisTouched.
            if (point.HasSaved || !point.WrenTouched || !point.HasSaved && !point.HollisTouched) continue;
            point.HasSaved = true;
            point.Flash();
            Sfx.PlayAt("savepoint", new PointF(point.Feet.X, point.Feet.Y - 16));
            _progress.Checkpoint = SaveCheckpoint(point);
            bool saved = _progress.Save();
            // The message follows whether Save succeeded and whether this is a slot-0 test run.
            Toast(saved ? "PROGRESS SAVED" : _progress.Slot == 0 ? "SAVE POINT REACHED (TEST RUN: NOT SAVED)" : "COULD NOT SAVE");
        }
    }

    /// <summary>
    /// Wren, home: to her own start if she never reached a save point, otherwise the
    /// last one she stood on (each of the two goes back to their own).
    /// </summary>
    private void RespawnWren()
    {
        // Health is full again before she is put back, so she is no longer down.
        _wren.Health = Character.MaxHealth;
        _wren.Respawn(_respawnFeet[0]);
        _safeFeet[0] = _respawnFeet[0];
        _progress.WrenRespawns++;
        _downTick = -1;
        // The camera jumps only when she is the one being watched.
        if (_coop || _active == _wren) _camera.JumpTo(CameraTarget().X, CameraTarget().Y);
        Toast(_respawnAtSavePoint[0] ? "WREN IS BACK AT THE SAVE POINT" : "WREN IS BACK AT THE START");
    }

    /// <summary>The same, for HOL-15, when the lava takes him.</summary>
    private void RespawnHollis()
    {
        _hollis.Battery = 100f;
        _hollis.Respawn(_respawnFeet[1]);
        _safeFeet[1] = _respawnFeet[1];
        _progress.HollisRespawns++;
        if (_coop || _active == _hollis) _camera.JumpTo(CameraTarget().X, CameraTarget().Y);
        Toast($"{_hollis.Name} WAS LOST IN THE LAVA: BACK AT THE {(_respawnAtSavePoint[1] ? "SAVE POINT" : "START")}");
    }

    /// <summary>Everything needed to carry on from this save point.</summary>
    private Checkpoint SaveCheckpoint(SavePoint point)
    {
        var cp = new Checkpoint
        {
            SavePoint = point.Id,
            WrenHealth = _wren.Health,
            HollisBattery = _hollis.Battery,
            Selected = _wren.Inventory.Selected,
        };
        // All four slots are saved, empty ones included, by the kind's name.
        for (int i = 0; i < 4; i++)
            cp.Inventory.Add(new SavedItem { Kind = _wren.Inventory[i].ToString(), Key = _wren.Inventory.KeyOf(i) });

        // What is left on the floor; what is burning is not saved.
        foreach (var item in _room.Items)
            if (!item.Taken && !item.Burned)
                cp.Items.Add(new SavedItem
                {
                    Kind = item.Kind.ToString(), Key = item.Key,
                    X = item.Bounds.X + item.Bounds.Width / 2f, Y = item.Bounds.Bottom,
                    Scores = item.Scores,
                });
        foreach (var cell in _room.PowerCells)
            if (cell.Id != null && cell.Collected) cp.CellsCollected.Add(cell.Id);

        // The enemies that are no longer here.
        var alive = new HashSet<string>();
        _room.Crawlers.ForEach(c => alive.Add(c.Id));
        _room.Sentinels.ForEach(e => alive.Add(e.Id));
        // Gone means present at load but not alive now.
        foreach (var id in _enemyIds) if (!alive.Contains(id)) cp.EnemiesGone.Add(id);

        // Where each machine stands, so that they are as they left them.
        foreach (var d in _room.Doors)
            cp.Doors.Add(new SavedMachine { Id = d.Id, Unlocked = !d.Locked, State = d.Opening ? "open" : "closed" });
        foreach (var l in _room.Lifts)
            cp.Lifts.Add(new SavedMachine { Id = l.Id, Unlocked = !l.Locked, State = l.AtStop.ToString() });
        foreach (var c in _room.Conveyors)
            cp.Conveyors.Add(new SavedMachine { Id = c.Id, Unlocked = true, State = c.Setting.ToString() });

        // Which barriers are on.
        foreach (var c in _room.ShockCircuits)
        {
            // A circuit cut only for a while is saved as on, so a restore brings it back powered.
            bool on = c.Powered || c.CutForAWhile;
            foreach (var shock in c.Barriers)
                cp.ShockBarriers.Add(new SavedMachine { Id = shock.Id, Unlocked = true, State = on ? "on" : "off" });
        }

        // Which points have been used, which pages have been read.
        foreach (var other in _room.SavePoints)
            if (other.HasSaved) cp.SavePointsUsed.Add(other.Id);
        foreach (var story in _room.Stories)
            if (story.Seen) cp.StoriesSeen.Add(story.Id);
        return cp;
    }

    /// <summary>Back at the save point: everything here is as it was then.</summary>
    private bool ApplyCheckpoint(Checkpoint cp)
    {
        var here = _room.SavePoints.Find(p => p.Id == cp.SavePoint);
        if (here == null)
        {
            // A level that has been cut since the save is not thrown away for it.
            Console.WriteLine($"The save is at {cp.SavePoint}, which {_room.Name} no longer has; starting the level afresh.");
            return false;
        }
        // Health is at least 1, so a restored Wren is never down.
        _wren.Health = Math.Clamp(cp.WrenHealth, 1f, Character.MaxHealth);
        _hollis.Battery = Math.Clamp(cp.HollisBattery, 0f, 100f);

        var items = new List<(ItemKind, string)>();
        // Lists missing from a save read as empty. An unknown kind becomes ItemKind.None.
        foreach (var saved in cp.Inventory ?? new List<SavedItem>())
            items.Add((Enum.TryParse<ItemKind>(saved.Kind, out var k) ? k : ItemKind.None, saved.Key));
        _wren.Inventory.Restore(items, cp.Selected);

        // What lay on the floor at the save is what lies there now.
        _room.Items.Clear();
        foreach (var saved in cp.Items ?? new List<SavedItem>())
            if (Enum.TryParse<ItemKind>(saved.Kind, out var kind) && kind != ItemKind.None)
                _room.Items.Add(new ItemPickup(kind, new PointF(saved.X, saved.Y), false, saved.Key, saved.Scores));
        var collected = new HashSet<string>(cp.CellsCollected ?? new List<string>());
        foreach (var cell in _room.PowerCells)
            if (cell.Id != null && collected.Contains(cell.Id)) cell.MarkCollected();

        // The crawlers and the sentinels that were gone stay gone.
        var gone = new HashSet<string>(cp.EnemiesGone ?? new List<string>());
        _room.Crawlers.RemoveAll(c => gone.Contains(c.Id));
        _room.Sentinels.RemoveAll(e => gone.Contains(e.Id));

        // Saved machines with no match in the room are ignored.
        foreach (var saved in cp.Doors ?? new List<SavedMachine>())
            _room.Doors.Find(d => d.Id == saved.Id)?.Restore(saved.Unlocked, saved.State == "open");
        foreach (var saved in cp.Lifts ?? new List<SavedMachine>())
            _room.Lifts.Find(l => l.Id == saved.Id)?.Restore(saved.Unlocked, saved.State == "1" ? 1 : 0);
        foreach (var saved in cp.Conveyors ?? new List<SavedMachine>())
            if (Enum.TryParse<ConveyorSetting>(saved.State, out var setting))
                _room.Conveyors.Find(c => c.Id == saved.Id)?.Restore(setting);
        var off = new HashSet<string>();
        foreach (var saved in cp.ShockBarriers ?? new List<SavedMachine>())
            if (saved.State == "off") off.Add(saved.Id);
        foreach (var circuit in _room.ShockCircuits)
        {
            bool cut = false;
            foreach (var shock in circuit.Barriers) cut |= off.Contains(shock.Id);
            // One barrier saved as off cuts its whole circuit.
            if (cut) circuit.Restore(false);
        }

        // The save points used read as used (the one she saved at too); the stories
        // seen read as seen.
        var used = new HashSet<string>(cp.SavePointsUsed ?? new List<string>());
        foreach (var other in _room.SavePoints)
            if (used.Contains(other.Id) || other == here) other.WrenTouched = other.HollisTouched = other.HasSaved = true;
        var read = new HashSet<string>(cp.StoriesSeen ?? new List<string>());
        // Seen is set both ways, so a page not saved as read counts as unread.
        foreach (var story in _room.Stories) story.Seen = read.Contains(story.Id);

        // Where they stood: her by the point, HOL-15 beside her.
        _wren.PlaceFeetAt(new Point(here.Feet.X - 5, here.Feet.Y));
        _hollis.PlaceFeetAt(new Point(here.Feet.X + 6, here.Feet.Y));
        for (int i = 0; i < 2; i++)
        {
            _safeFeet[i] = here.Feet;
            // Lost again, they come back to the point, not the start.
            _respawnFeet[i] = here.Feet;
            _respawnAtSavePoint[i] = true;
        }
        return true;
    }

    private void UpdateLifts(PlayerControls wrenInput, PlayerControls hollisInput)
    {
        // This is cleared each tick. UpdateDoors, which runs next, reads it.
        _passUsedAtLift = false;

        // Calling or unlocking a lift.
        foreach (var (c, input) in new[] { (_wren, wrenInput), (_hollis, hollisInput) })
        {
            if (input == null || !c.OnGround || c.Climbing || c.Down) continue;

            // The selected Key Pass, used with the action key, works on a lift as on a door.
            bool passKey = c.Inventory != null && c.Inventory.SelectedItem == ItemKind.KeyPass && input.ActionPressed;
            if (!input.UpPressed && !passKey) continue;
            foreach (var lift in _room.Lifts)
            {
                bool passHeld = c.Inventory != null && c.Inventory.HasPassFor(lift.Key);
                // The key is taken before Press, because Key reads null once the lift is unlocked.
                string used = lift.Key;
                // UpPressed is passed on, so the pass key alone cannot send an unlocked lift.
                var outcome = lift.Press(c.Bounds, passHeld, input.UpPressed);
                if (outcome == LiftPress.NotHere) continue;
                // A pass used at a lift stops the door hint below.
                _passUsedAtLift |= passKey;
                if (outcome == LiftPress.Unlocked)
                {
                    Toast("LIFT UNLOCKED");
                    Score(100, new PointF(lift.Left + 12f, lift.Top - 12f));
                    if (Door.KeyPassUsedUp) c.Inventory.RemovePassFor(used);
                    break;
                }
                if (outcome == LiftPress.Locked)
                    Toast(KeyLock.NeedsMessage("LIFT LOCKED", used, c.Inventory != null));
                // The first lift that answers ends the search for that character.
                break;
            }
        }

        foreach (var lift in _room.Lifts)
        {
            // Movement is measured in whole pixels. A sub-pixel step moves no rider.
            int before = lift.TopPixel;
            lift.Update();
            int dy = lift.TopPixel - before;
            if (dy == 0) continue;

            var riders = new List<Character>();
            // Anyone standing on its top goes with it; going up, it also scoops up anyone
            // it has just overtaken while they were not rising.
            foreach (var c in new Character[] { _wren, _hollis })
            {
                var r = c.Bounds;
                bool over = r.Right > lift.Left && r.Left < lift.Left + Lift.Width;
                // Standing on top means feet on the pixel before this tick's move.
                bool onTop = r.Bottom == before;
                // Only a rising lift scoops someone up: feet between the new and old top, and not
                // moving upward.
                bool fallen = dy < 0 && r.Bottom > lift.TopPixel && r.Bottom < before && c.VY >= 0f;
                if (over && !c.Climbing && (onTop || fallen)) riders.Add(c);
            }

            bool undone = false;
            var sideways = new int[riders.Count];
            for (int i = 0; i < riders.Count; i++)
            {
                var r = riders[i];
                var framed = new Rectangle(r.X, lift.TopPixel - r.Height, r.Width, r.Height);
                // When the spot on top is clear, nothing more is needed.
                if (!_room.Map.IsSolid(framed)) continue;
                // Sideways onto it: they are moved over the top so that they stay clear
                // of the wall. If there is no room there, the move is put back instead.
                int over = Math.Clamp(r.X, lift.Left, lift.Left + Lift.Width - r.Width);
                var look = new Rectangle(over, framed.Y, r.Width, r.Height);
                var head = new Rectangle(over, r.Y, r.Width, r.Height);
                if (over != r.X && !_room.Map.IsSolid(look) && !_room.Map.IsSolid(head))
                    sideways[i] = over - r.X;
                else
                    undone = true;
            }
            // If any rider cannot fit, the whole move is taken back, crawlers included. The lift
            // tries again next tick.
            if (undone) { lift.UndoMove(); continue; }

            for (int i = 0; i < riders.Count; i++)
            {
                var c = riders[i];
                // The vertical carry puts their feet on the new top.
                c.Carry(sideways[i], lift.TopPixel - c.Height - c.Y, _room);
            }

            // The same for the crawlers.
            foreach (var c in _room.Crawlers)
            {
                var r = c.Bounds;
                bool over = r.Right > lift.Left && r.Left < lift.Left + Lift.Width;
                bool onTop = r.Bottom == before;
                bool fallen = dy < 0 && r.Bottom > lift.TopPixel && r.Bottom < before;
                if (!over || !onTop && !fallen) continue;
                c.Carry(lift.TopPixel - r.Bottom, _room);
            }
        }
    }

    private void UpdateDoors(PlayerControls wrenInput, PlayerControls hollisInput)
    {
        foreach (var (c, input) in new[] { (_wren, wrenInput), (_hollis, hollisInput) })
        {
            if (input == null || !c.OnGround || c.Climbing || c.Down) continue;

            bool passKey = c.Inventory != null && c.Inventory.SelectedItem == ItemKind.KeyPass && input.ActionPressed;
            if (!input.UpPressed && !passKey) continue;
            bool pressed = false;
            foreach (var door in _room.Doors)
            {
                bool passHeld = c.Inventory != null && c.Inventory.HasPassFor(door.Key);
                var outcome = door.Press(c.Bounds, passHeld);
                if (outcome == DoorPress.NotHere) continue;
                pressed = true;
                if (outcome == DoorPress.Unlocked)
                {
                    Toast("DOOR UNLOCKED");
                    Score(100, door.Center);
                    if (Door.KeyPassUsedUp) c.Inventory.RemovePassFor(door.Key);
                    break;
                }
                if (outcome == DoorPress.Locked)
                    Toast(KeyLock.NeedsMessage("LOCKED", door.Key, c.Inventory != null));
                break;
            }
            // The hint appears only when the pass was used and nothing answered at a door or a
            // lift.
            if (passKey && !pressed && !_passUsedAtLift)
                Toast("USE THE KEY PASS AT A DOOR PAD OR A LIFT");
        }

        // Anything standing in a doorway keeps the door from closing on it.
        var blockers = new List<Rectangle> { _wren.Bounds, _hollis.Bounds };
        foreach (var crawler in _room.Crawlers) blockers.Add(crawler.Bounds);
        foreach (var item in _room.Items) blockers.Add(item.Bounds);
        foreach (var door in _room.Doors) door.Update(blockers);
    }

    private void UpdateMachines(PlayerControls wrenInput, PlayerControls hollisInput)
    {
        foreach (var (c, input) in new[] { (_wren, wrenInput), (_hollis, hollisInput) })
        {
            // Terminals answer to Up only. The first that answers ends the search.
            if (input == null || !input.UpPressed || !c.OnGround || c.Climbing || c.Down) continue;
            foreach (var terminal in _room.Terminals)
            {
                var used = terminal.Use(c);
                if (used == TerminalUse.NotHere) continue;
                if (used == TerminalUse.Done) Toast(terminal.Machine?.Status ?? "NO MACHINE ON THIS TERMINAL");
                else if (used == TerminalUse.NotHollis)
                    Toast(_coop ? "ONLY HOL-15 CAN LINK TO A TERMINAL" : "ONLY HOL-15 CAN LINK TO A TERMINAL (TAB SWAPS)");
                else Toast("HOL-15: BATTERY TOO LOW TO LINK");
                break;
            }
        }
        foreach (var terminal in _room.Terminals) terminal.Update();
        foreach (var belt in _room.Conveyors) belt.Update();
        // Lava updates once a tick, here, before anyone moves.
        _room.Lava.Update(_effects, _camera, _room);
    }

    private void UpdateLava()
    {
        var walkers = new[] { _wren, _hollis };
        for (int i = 0; i < 2; i++)
        {
            var c = walkers[i];
            if (_room.Lava.Touches(c.Bounds))
            {
                _room.Lava.Burn(new PointF(c.X + c.Width / 2f, c.Y + c.Height), _effects, _room);
                _camera.Shake(1.5f, 10);
                // HOL-15 is sent back to his respawn point with a full battery. Wren is burned and
                // put back at her last safe spot.
                if (c.UsesBattery) { RespawnHollis(); continue; }
                c.Burn(35f);
                c.Respawn(_safeFeet[i]);
                // A burn that leaves her down is counted when RespawnWren runs instead.
                if (!c.Down) _progress.WrenRespawns++;   // counted only while she still has health
                Toast($"{c.Name} FELL INTO THE LAVA");
            }
            else
            {
                // A spot counts as safe to come back to only when standing on solid
                // ground, not on a conveyor, and not close to the lava.
                var below = new Rectangle(c.X, c.Y + c.Height, c.Width, 1);
                // Safe spots must be standing, on solid ground, off any belt, and more than 16 px
                // from lava at the sides or below.
                if (c.OnGround && !c.Climbing && !c.Down && _room.Map.IsSolid(below)
                    && _room.BeltSpeedUnder(c.Bounds) == 0f && !_room.Lava.Near(c.Bounds, 16))
                    _safeFeet[i] = new Point(c.X + c.Width / 2, c.Y + c.Height);
            }
        }
    }

    private void UpdateJunk()
    {
        // How many pieces are loose already, shared out over the chutes.
        int supply = _room.Junk.Count;
        foreach (var cell in _room.PowerCells) if (cell.Loose) supply++;

        foreach (var chute in _room.JunkChutes)
        {
            // Each chute sees an even share. With 3 chutes, 36 pieces gives 12 each, which reaches
            // MaxPieces and stops them all. The loop body never runs with no chutes, so there is
            // no division by zero.
            chute.Alive = supply / _room.JunkChutes.Count;
            var (piece, cell) = chute.Update(_camera.IsVisible(chute.ActiveArea));
            if (piece != null) _room.Junk.Add(piece);
            if (cell != null) _room.PowerCells.Add(cell);
        }

        var walkers = new[] { _wren, _hollis };
        foreach (var junk in _room.Junk)
        {
            junk.Update(_room);
            // Burned junk burns up and hurts no one.
            if (junk.Burned)
            {
                var r = junk.Bounds;
                _room.Lava.Burn(new PointF(r.X + r.Width / 2f, r.Bottom), _effects, _room);
                continue;
            }
            if (!junk.Dangerous) continue;

            foreach (var c in walkers)
            {
                if (c.Down || !c.Bounds.IntersectsWith(junk.Bounds)) continue;
                var r = junk.Bounds;
                c.Hurt(r.X + r.Width / 2f, 10f);
                // Knock it aside rather than letting it carry on through them, or it
                // would hurt them again every frame it overlaps.
                junk.Glance(c.X + c.Width / 2f);
                Sfx.PlayAt("junkland", new PointF(r.X, r.Y));
                // A piece hurts at most one character per tick.
                break;
            }
        }
        _room.Junk.RemoveAll(p => p.Done);

        foreach (var cell in _room.PowerCells)
        {
            cell.Update(_room);
            if (!cell.Burned) continue;
            var r = cell.Bounds;
            _room.Lava.Burn(new PointF(r.X + r.Width / 2f, r.Bottom), _effects, _room);
        }
        // A loose cell goes once collected. A placed one stays, so its id can be saved as
        // collected.
        _room.PowerCells.RemoveAll(c => c.Gone || c.Loose && c.Collected);
    }

    private void UpdateSparks()
    {
        foreach (var spark in _room.SparkSources) spark.Update(_effects, _room, _camera.IsVisible(spark.ActiveArea));
        foreach (var stack in _room.EmberSources) stack.Update(_effects, _room, _camera.IsVisible(stack.ActiveArea));
        foreach (var vent in _room.SmokeSources) vent.Update(_effects, _room, _camera.IsVisible(vent.ActiveArea));

        foreach (var vent in _room.SteamVents)
        {
            vent.Update(_effects, _room, _camera.IsVisible(vent.ActiveArea));
            // The shake happens only when Hurt reports a hit.
            if (!_wren.Down && vent.Scalds(_wren.Bounds) && _wren.Hurt(vent.Origin.X, 12f)) _camera.Shake(1.5f, 8);
        }
        _effects.Update();
    }

    private void UpdateShocks()
    {
        foreach (var circuit in _room.ShockCircuits) circuit.Update();

        foreach (var shock in _room.Shocks)
        {
            shock.Update(_effects, _room, _camera.IsVisible(shock.ActiveArea));
            if (!shock.Firing) continue;

            if (!_wren.Down && shock.Catches(_wren.Bounds))
            {
                var r = _wren.Bounds;
                // A vertical arc throws her away from its line; otherwise back the way
                // she was facing.
                float from = shock.Vertical ? shock.A.X : r.X + r.Width / 2f - _wren.Facing;
                if (_wren.Electrocute(from))
                {
                    shock.Zap(_effects, _room, r, 14);
                    Sfx.PlayAt("electricspark", _wren.Center);
                    _camera.Shake(2.5f, 14);
                }
            }

            // HOL-15 drains 0.5 battery a tick while caught. Sparks come every 3 ticks and the
            // sound every 12.
            if (!shock.Catches(_hollis.Bounds)) continue;
            _hollis.UseBattery(0.5f);   // drains his battery while he stands in it
            if (_tick % 3 == 0) shock.Zap(_effects, _room, _hollis.Bounds, 2);
            if (_tick % 12 == 0) Sfx.PlayAt("electricspark", _hollis.Center);
        }
    }

    /// <summary>
    /// The sentinels near Wren, or already chasing her, move and hunt her.
    /// </summary>
    private void UpdateSentinels()
    {
        // The box is four times the playfield each way, centred on her top-left corner.
        var screen = new Rectangle(_wren.X - 768, _wren.Y - 432, 1536, 864);
        foreach (var s in _room.Sentinels)
        {
            // One far from her that is not chasing her stays where it is.
            if (!s.Chasing && !s.Bounds.IntersectsWith(screen)) continue;
            s.Update(_room, _nav, _wren, _effects);
        }
        _room.Sentinels.RemoveAll(s => s.Dead);
    }

    private void UpdateCrawlers()
    {
        var walkers = new[] { _wren, _hollis };
        foreach (var crawler in _room.Crawlers)
        {
            // When a quake starts, every crawler turns round.
            if (_quakes != null && _quakes.JustStarted) crawler.Flip();
            crawler.Update(_room, walkers, _effects);
        }
    }

    /// <summary>
    /// Items dropped and picked up, healing, and Wren's shots.
    /// </summary>
    private void UpdateWeapon()
    {
        // The toast counts down here, once a tick while playing.
        if (_toastTicks > 0) _toastTicks--;

        // 1. Drop anything she chose to set down, and pick anything she has walked into.
        if (_wren.Dropped is var drop && drop.HasValue)
        {
            _room.Items.Add(new ItemPickup(drop.Value.item, drop.Value.at, justDropped: true, key: drop.Value.context, toss: _wren.Facing));
            Sfx.PlayAt("itemdrop", _wren.Center);
        }

        foreach (var item in _room.Items)
        {
            item.Update(_room, _wren);
            if (item.Taken)
            {
                Toast("PICKED UP " + Inventory.NameOf(item.Kind, item.Key));
                if (item.Scores) Score(50, new PointF(item.Bounds.X + item.Bounds.Width / 2f, item.Bounds.Y));
                Sfx.PlayAt("pickup", _wren.Center);
            }
            else if (item.Refused)
                Toast("INVENTORY FULL (L drops the selected item)");
        }
        // Items that fell into the lava burn up.
        var kept = new List<ItemPickup>();
        foreach (var item in _room.Items)
        {
            if (!item.Burned) continue;
            var r = item.Bounds;
            // A burned item is gone for good, except a key pass, which comes back to
            // where it was found.
            _room.Lava.Burn(new PointF(r.X + r.Width / 2f, r.Bottom), _effects, _room);
            // A key pass returns to its home only when that spot is not in lava. Otherwise it is
            // gone.
            if (item.Kind == ItemKind.KeyPass && _room.KeyPassHome(item.Key) is PointF home
                && !_room.Lava.Touches(new Rectangle((int)home.X - 4, (int)home.Y - 8, 8, 8)))
            {
                kept.Add(new ItemPickup(ItemKind.KeyPass, home, false, item.Key, false));
                _effects.Burst(PrimitiveShape.Circle, home.X, home.Y - 4, 12, 0.6f, 1.6f,
                    0.05f, 30, Inventory.KeyColour(item.Key), 2f, null, 12);
                Sfx.PlayAt("terminal", new PointF(home.X, home.Y - 4));
                Toast("THE " + Inventory.NameOf(ItemKind.KeyPass, item.Key) + " RETURNED TO WHERE IT WAS FOUND");
            }
        }
        // Returned passes are added after the removal, so they survive it.
        _room.Items.RemoveAll(i => i.Taken || i.Burned);
        _room.Items.AddRange(kept);

        if (_wren.Healed > 0f)
        {
            Toast($"+{(int)Math.Round(_wren.Healed)} HEALTH");
            Sfx.PlayAt("heal", _wren.Center);
            for (int i = 0; i < 14; i++)
                _effects.AddColorParticle(PrimitiveShape.Rect,
                    _wren.X + _random.Next(-2, _wren.Width + 2), _wren.Y + _random.Next(0, _wren.Height),
                    (float)(_random.NextDouble() - 0.5) * 0.3f, -0.3f - (float)_random.NextDouble() * 0.5f,
                    0f, _random.Next(20, 40), Palette.ChargeGood, 4f);
        }
        else if (_wren.HealthAlreadyFull) Toast("HEALTH IS FULL");

        // 2. Wren fired a shot: there is a bolt in the air until it lands.
        if (_wren.Shot is (PointF flash, PointF aim))
        {
            _bolts.Add(new Bolt(flash, aim, _random));
            Sfx.Play("pistol");
            for (int i = 0; i < 3; i++)
                _effects.AddColorParticle(PrimitiveShape.Rect, flash.X, flash.Y, aim.X * 0.8f + (float)(_random.NextDouble() - 0.5),
                    aim.Y * 0.8f + (float)(_random.NextDouble() - 0.5), 0f, _random.Next(4, 8), Bolt.Core, 4f);
        }

        // 3. Update every bolt: it may hit a crawler or, failing that, a sentinel.
        foreach (var bolt in _bolts)
        {
            bolt.Update(_room, _effects);
            if (bolt.Done) continue;

            bool hitCrawler = false;
            foreach (var crawler in _room.Crawlers)
            {
                var r = crawler.Bounds;
                r.Inflate(1, 1);
                if (crawler.Dead || !r.Contains((int)bolt.Position.X, (int)bolt.Position.Y)) continue;
                crawler.Hit(1, _effects, _room);
                bolt.Burst(_effects, 5);
                if (crawler.Dead) Score(100, new PointF(r.X + r.Width / 2f, r.Y));
                hitCrawler = true;
                break;
            }
            if (hitCrawler) continue;
            foreach (var sentinel in _room.Sentinels)
            {
                var r = sentinel.Bounds;
                r.Inflate(1, 1);
                if (sentinel.Dead || !r.Contains((int)bolt.Position.X, (int)bolt.Position.Y)) continue;
                sentinel.Hit(1, _effects, _room);
                bolt.Burst(_effects, 5);
                if (sentinel.Dead)
                {
                    // A Hunter scores 300, a Drone 250, any other 200.
                    int points = sentinel.Kind == SentinelKind.Hunter ? 300
                        : sentinel.Kind == SentinelKind.Drone ? 250 : 200;
                    Score(points, new PointF(r.X + r.Width / 2f, r.Y));
                }
                break;
            }
        }
        // Dead enemies and spent bolts are removed only after every bolt has been checked.
        _bolts.RemoveAll(b => b.Done);
        _room.Crawlers.RemoveAll(c => c.Dead);
        _room.Sentinels.RemoveAll(s => s.Dead);
    }

    /// <summary>
    /// A character who came down hard makes a thud, shakes the screen and throws up dust;
    /// HOL-15 shakes it harder.
    /// </summary>
    private void HardLandings()
    {
        foreach (var c in new[] { _wren, _hollis })
        {
            if (c.HardLanding <= 0f) continue;
            var foot = new PointF(c.X + c.Width / 2f, c.Y + c.Height);
            Sfx.PlayAt("land", foot);
            _camera.Shake(c.UsesBattery ? 2.5f : 1.5f, 12);
            for (int i = 0; i < 10; i++)
            {
                float dust = (float)(_random.NextDouble() - 0.5) * 1.6f;
                _effects.AddColorParticle(PrimitiveShape.Circle,
                    foot.X + _random.Next(-4, 5), foot.Y - 1,
                    dust, -0.2f - (float)_random.NextDouble() * 0.4f, -0.005f,
                    _random.Next(18, 30), SDLColors.FromRgb(150, 140, 128, 160), 3f);
            }
        }
    }

    private void UpdatePowerCells()
    {
        foreach (var cell in _room.PowerCells)
        {
            // While his battery is full, cells stay where they are.
            if (cell.Collected || _hollis.Battery >= 100f) continue;
            // Either of them touching a cell tops up HOL-15's battery.
            if (!cell.Bounds.IntersectsWith(_wren.Bounds) && !cell.Bounds.IntersectsWith(_hollis.Bounds)) continue;
            // Loose cells score nothing.
            bool countsTowardClear = !cell.Loose;
            cell.Collect(_hollis, _effects);
            if (countsTowardClear) Score(50, new PointF(cell.Bounds.X + cell.Bounds.Width / 2f, cell.Bounds.Y));
        }
    }

    /// <summary>
    /// Shows a story when either of them reaches its marker (Wren only while she is not
    /// down), and keeps the open page clear of the characters.
    /// </summary>
    private void UpdateStories()
    {
        var walkers = new List<Rectangle>(2);
        // A down Wren does not set off a story.
        if (!_wren.Down) walkers.Add(_wren.Bounds);
        walkers.Add(_hollis.Bounds);
        foreach (var story in _room.Stories)
            if (story.Check(walkers))
            {
                _story.Show(StoryText.Get(story.TextId), story.Pause);
                Sfx.PlayStory(story.TextId);
            }
        if (_tick >= RoomBannerTicks)
        {
            _story.Update(_storyNext);
            _story.Follow(StoryKeepClear(), H);
        }
    }

    /// <summary>
    /// Sounds the room's evacuation warning from time to time, while the level is being played.
    /// </summary>
    private void UpdateEvacWarning()
    {
        if (!_room.EvacWarning.HasValue || _downTick >= 0 || _clearedTick >= 0) return;
        if (--_evacWait > 0) return;
        Sfx.Play("evacwarning");
        // The next warning comes after a wait drawn from the room's timing.
        _evacWait = _room.EvacWarning.Value.Next(_random);
    }
}
