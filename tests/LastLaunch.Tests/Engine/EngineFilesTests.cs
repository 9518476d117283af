using System.Diagnostics;
using ELVIRO;
using Xunit;

namespace LastLaunch.Tests.Engine;

/// <summary>B15 small files and timers, B17 the small helpers.</summary>
public class EngineFilesTests
{
    [Fact]
    public void ScoresBestTimesAndSettingsRoundTripThroughFilesBesideTheProgram()
    {
        var score = new ScoreFile("engine-b-score.txt");
        var best = new BestTimeFile("engine-b-best.txt");
        var settings = new SimpleSettings("engine-b-settings.ini");
        try
        {
            // BaseDirectory ends with a separator and GetDirectoryName drops it, hence the one
            // added.
            Assert.Equal(AppContext.BaseDirectory, Path.GetDirectoryName(score.Path) + Path.DirectorySeparatorChar);
            // No file yet, so Load reports false. The finally removes the files so this holds on
            // the next run too.
            Assert.False(score.Load());
            // Submit is true only for a new high: 40 under 50 is refused.
            Assert.True(score.Submit(50));
            Assert.False(score.Submit(40));
            // For times lower wins: 13 loses to 12.5, and 11.25 beats it.
            Assert.True(best.Submit(12.5f));
            Assert.False(best.Submit(13f));
            Assert.True(best.Submit(11.25f));
            settings.Set("name", "Wren");
            settings.Set("lives", 3);
            settings.Set("speed", 1.5f);
            settings.Set("sound", false);
            Assert.True(settings.Save());

            var score2 = new ScoreFile("engine-b-score.txt");
            var best2 = new BestTimeFile("engine-b-best.txt");
            var settings2 = new SimpleSettings("engine-b-settings.ini");
            // Fresh instances, so every value below comes from the files.
            Assert.True(score2.Load() && best2.Load() && settings2.Load());
            Assert.Equal((50, 11.25f), (score2.Value, best2.Value));
            // Keys match whatever their case. The default 7 shows for the missing key, and the
            // saved false beats GetBool's default of true.
            Assert.Equal(("Wren", 3, 1.5f, false, 7), (settings2.GetString("NAME"), settings2.GetInt("lives"), settings2.GetFloat("speed"),
                                                       settings2.GetBool("sound", true), settings2.GetInt("missing", 7)));
        }
        finally
        {
            File.Delete(score.Path);
            File.Delete(best.Path);
            File.Delete(settings.Path);
        }
    }

    [Fact]
    public void LapAndTickTimersCountAndTheFrameLimiterPacesTheFrameCounter()
    {
        var laps = new LapTimer();
        laps.Advance(40f);
        Assert.True(laps.CompleteLap());
        laps.Advance(34.2f);
        // A negative advance is ignored: the best lap is still 34.2 below.
        laps.Advance(-5f);
        Assert.True(laps.CompleteLap());
        laps.Advance(50f);
        // CompleteLap is true only for a new best, yet every lap is counted, 3 in all.
        Assert.False(laps.CompleteLap());
        Assert.Equal((50f, 3), (laps.Last, laps.LapCount));
        Assert.Equal("0:34.2", LapTimer.Format(laps.Best));
        // Minutes, then seconds to two digits and one decimal: 65 becomes 1:05.0.
        Assert.Equal("1:05.0", LapTimer.Format(65f));

        var timer = new TickTimer(3);
        timer.Start();
        // Fires on the third tick only. Ready stays true after it.
        Assert.Equal((false, false, true, false), (timer.Tick(), timer.Tick(), timer.Tick(), timer.Tick()));
        Assert.True(timer.Ready);

        var limiter = new FrameLimiter(50);
        var counter = new FrameCounter();
        // Straight after construction no frame is due yet.
        Assert.False(limiter.TimeToRun());
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < 1100)
        {
            if (limiter.TimeToRun()) counter.CountFrame();
            // Sleeping a millisecond keeps the loop from spinning. The 45 to 51 range leaves room
            // for timer slack.
            Thread.Sleep(1);
        }
        Assert.InRange(counter.FPS, 45, 51);
    }

    private sealed class Thing : GameObjectBase
    {
        public Thing() : base(IntPtr.Zero) { }
    }

    private enum Phase { Ready, Play }

    [Fact]
    public void HealthDiesAndRespawnsAndTheSmallHelpersComputeWhatTheySay()
    {
        var health = new HealthBase(0);
        int deaths = 0, respawns = 0;
        health.OnDeath += (_, _) => deaths++;
        health.OnRespawn += (_, _) => respawns++;
        // Amount is capped at 100.
        health.Update(+50);
        Assert.Equal(100, health.Amount);
        health.Update(-150);
        Assert.True(health.Dead);
        // The update after death respawns at full, firing each event once.
        health.Update(0);
        Assert.Equal((1, 1, 100), (deaths, respawns, health.Amount));

        var thing = new Thing();
        var calls = new List<string>();
        thing.OnInitialize += (_, _) => calls.Add("init");
        thing.OnUpdate += (_, _) => calls.Add("update");
        thing.OnRender += (_, _) => calls.Add("render");
        thing.Initialize(); thing.Update(); thing.Render();
        Assert.Equal(new[] { "init", "update", "render" }, calls);

        var swing = new Oscillator(1f, 2f);
        Assert.Equal(new[] { 1f, 2f, 3f, 2f, 1f, 0f, -1f, -2f, -3f, -2f }, Enumerable.Range(0, 10).Select(_ => swing.Next()));

        var phases = new PhaseMachine<Phase>(Phase.Ready);
        phases.Tick();
        phases.Set(Phase.Play);
        // Tuple elements are evaluated left to right. Set restarts the tick count, so the first
        // Tick after it gives 1.
        Assert.Equal((true, 1), (phases.Is(Phase.Play), phases.Tick()));

        // InverseLerp(2, 6, 3) = (3 - 2) / (6 - 2) = 0.25. MoveToward steps at most 1 and stops at
        // the target, so 9.5 ends at 10.
        Assert.Equal((0, 100, 0.25f, 4f, 10f), (MathUtil.Clamp(-1, 0, 100), MathUtil.Clamp(102, 0, 100), MathUtil.InverseLerp(2f, 6f, 3f),
                                                MathUtil.MoveToward(3f, 10f, 1f), MathUtil.MoveToward(9.5f, 10f, 1f)));
        // 0 to 10 and 9 to 14 share a band on both axes.
        Assert.True(MathUtil.Overlap(0, 0, 10, 10, 9, 9, 5, 5));
        Assert.False(MathUtil.Overlap(0, 0, 10, 10, 10, 0, 5, 5));   // touching edges
    }
}
