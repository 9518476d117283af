using System.Drawing;
using Xunit;

namespace LastLaunch.Tests;

/// <summary>
/// Room.Load on the shipped vault and its queries. A map cell (column, row) is 8 px square, with its
/// floor at (row + 1) * 8; the bottom deck's floor is at y 232, the middle deck's at 168.
/// </summary>
public class RoomTests
{
    private static Room Load(string path)
    {
        // The room is still used after Stop; these tests only read it.
        var game = Headless.Start();   // the tile sheet needs the renderer
        try { return Room.Load(path); }
        finally { game.Stop(); }
    }

    [Fact]
    public void TheVaultLoadsItsSettingsAndEveryObjectItsMarkersPlace_WithIdsOfItsOwn()
    {
        Room room = Load(PlayRun.Vault1);
        Assert.Equal("THE CRYO VAULT", room.Name);
        Assert.Equal("rooms/vault_02.tilemap.json", room.Next);
        Assert.Equal("25-45", room.QuakeSetting);
        Assert.NotNull(room.EvacWarning);
        // 480 × 248 px is 60 × 31 cells.
        Assert.Equal((480, 248), (room.PixelWidth, room.PixelHeight));
        // WrenStart is cell (3, 28): 3 * 8 + 4 = 28, 29 * 8 = 232. HollisStart is column 5.
        Assert.Equal((new Point(28, 232), new Point(44, 232)), (room.WrenStart, room.HollisStart));
        Assert.Equal(new Rectangle(432, 24, 24, 24), room.Exit);

        Assert.Equal((2, 3, 1, 1, 1), (room.Doors.Count, room.Lifts.Count, room.Conveyors.Count, room.SavePoints.Count, room.PowerCells.Count));
        Assert.Equal("red", Assert.Single(room.Doors, d => d.Name == "vault").Key);
        Assert.Equal(new[] { ItemKind.ArcPistol, ItemKind.KeyPass, ItemKind.MedPatch, ItemKind.KeyPass }, room.Items.Select(i => i.Kind));
        Assert.Equal(2, room.Crawlers.Count);
        Assert.Equal(new[] { SentinelKind.Guard, SentinelKind.Hunter, SentinelKind.Drone }, room.Sentinels.Select(s => s.Kind));
        Assert.Equal(7, room.Stories.Count());
        var gallery = Assert.Single(room.ShockCircuits);
        Assert.Equal(2, room.Shocks.Count());
        Assert.Equal(new IMachine[] { room.Conveyors[0], gallery }, room.Terminals.Select(t => t.Machine));
        Assert.Equal((4, 1, 1, 1, 1), (room.SteamVents.Count(), room.SparkSources.Count(), room.EmberSources.Count(), room.SmokeSources.Count(), room.JunkChutes.Count));
        Assert.Empty(room.Junk);

        var drawn = new List<IWorldDrawable> { room.Lava };
        room.CollectDrawables(drawn);
        // Lava first, then each kind's count. Each object must be added once.
        Assert.Equal(1 + 1 + 2 + 3 + 2 + 1 + 2 + 1 + 4 + 1 + 2 + 3, drawn.Count);   // once each

        string[] ids = Ids(room);
        Assert.Equal(ids.Length, ids.Distinct().Count());
        // A second load must give the same ids in the same order.
        Assert.Equal(ids, Ids(Load(PlayRun.Vault1)));   // the same at every load
        Room bay = Load(room.Next!);
        Assert.Null(bay.Next);
        // No id is shared between the two rooms.
        Assert.Empty(Ids(bay).Intersect(ids));
    }

    private static string[] Ids(Room room) => room.Doors.Select(d => d.Id).Concat(room.Lifts.Select(l => l.Id))
        .Concat(room.Crawlers.Select(c => c.Id)).Concat(room.Sentinels.Select(s => s.Id)).Concat(room.PowerCells.Select(p => p.Id))
        .Concat(room.SavePoints.Select(s => s.Id)).Concat(room.Shocks.Select(s => s.Id)).ToArray();

    [Fact]
    public void TheQueriesAnswerFromTheMapAndItsObjects()
    {
        Room room = Load(PlayRun.Vault1);
        // Solid points: the walls, not the air or the lava.
        Assert.True(room.IsSolidPoint(4, 100));
        Assert.False(room.IsSolidPoint(100, 200));
        // In the lava cell (42, 29), which covers x 336–343, y 232–239, and is not solid.
        Assert.False(room.IsSolidPoint(340, 236));
        Assert.True(room.Lava.At(42, 29));

        // Ground: a floor right under the box, a ladder's top, a lift; not a step above them.
        Assert.True(room.IsGround(new Rectangle(24, 214, 8, 18)));
        Assert.False(room.IsGround(new Rectangle(24, 213, 8, 18)));
        // 86 + 18 = 104, the top of the ladder's top cell.
        Assert.True(room.IsGround(new Rectangle(128, 86, 8, 18)));     // on the ladder's top cell
        Assert.False(room.IsGround(new Rectangle(128, 87, 8, 18)));    // climbing down into it
        Assert.True(room.IsGround(new Rectangle(430, 214, 8, 18)));    // on the manual lift

        // A fall at x crosses the first floor below, and a lift's top.
        Assert.True(room.FloorBetween(100, 120, 200, out int floor));
        Assert.Equal(168, floor);
        Assert.False(room.FloorBetween(100, 120, 150, out _));
        // x 436 is over the manual lift, whose top stops the fall at 232.
        Assert.True(room.FloorBetween(436, 180, 240, out floor));
        Assert.Equal(232, floor);

        // Ladders: the cells of the ladder layer, and where a climber's centre snaps.
        Assert.True(room.IsLadder(16, 13) && room.IsLadder(16, 20));
        Assert.False(room.IsLadder(17, 15) || room.IsLadder(16, 21) || room.IsLadder(-1, 0));
        // 16 * 8 + 4 = 132.
        Assert.Equal(132, room.LadderCenterX(16, 15));

        // The belt under a box carries it; off the belt, or with the belt stopped, nothing does.
        var onBelt = new Rectangle(296, 150, 8, 18);
        Assert.Equal(-Conveyor.Speed, room.BeltSpeedUnder(onBelt));
        Assert.Equal(0f, room.BeltSpeedUnder(new Rectangle(200, 150, 8, 18)));
        room.Conveyors[0].NextSetting();
        Assert.Equal(0f, room.BeltSpeedUnder(onBelt));

        // A move down across a lift's top lands on it; one beside it, or starting below it, does not.
        Assert.True(room.LandOnLift(430, 8, 228, 236, out int top));
        Assert.Equal(232, top);
        Assert.False(room.LandOnLift(400, 8, 228, 236, out _));
        Assert.False(room.LandOnLift(430, 8, 233, 236, out _));

        // A burned key pass goes back to where its marker placed it.
        Assert.Equal(new PointF(380, 168), room.KeyPassHome("RED"));
        Assert.Equal(new PointF(260, 104), room.KeyPassHome("blue"));
        Assert.Null(room.KeyPassHome("green"));
    }
}
