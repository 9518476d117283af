/*
 * Checks the engine's tile maps and collision shapes against data files, drawing maps through the
 * dummy-driver renderer and reading single pixels back. The first test loads each map format in
 * turn: a JSON tilemap with a save round trip, a .map with its .png, a SpriteFusion export, a text
 * level read through a legend, and layers built in code. The second test checks polygon and hitbox
 * overlap with no renderer, then opens one and moves rectangles through the room map to see where
 * they stop. Each renderer opened here is shut down in a finally block, so a failed assertion
 * still leaves it closed for later tests.
 */
using System.Drawing;
using ELVIRO;
using ELVIRO.Interfaces;
using Xunit;
using static LastLaunch.Tests.EnginePixels;

namespace LastLaunch.Tests;

public class EngineMapTests
{
    [Fact]
    public void B5_EachMapFormatLoadsFromItsFileAndDraws()
    {
        // Pixel coordinates in the checks below are in this 32×16 logical space.
        var renderer = Open(32, 16);
        try
        {
            // .tilemap.json: load, save a changed copy, load that, build the map it draws
            var data = TileMapData.Load(Data("level.tilemap.json"));
            // Renaming before saving lets the reload show that the copy was written from this
            // object and not just copied from the source file.
            data.Name = "renamed";
            string copy = Path.Combine(Headless.DataHome, "level.tilemap.json");
            data.Save(copy);
            var again = TileMapData.Load(copy);
            Assert.Equal("renamed", again.Name);
            Assert.Equal(new Point(0, 0), again.FindSpawn("player"));
            var map = again.CreateMap(renderer, null, 32, 16, Data("level.tilemap.json"));
            // The reloaded map has tile 1 on layer 0 at column 1, row 0, which is the cell the
            // first pixel check below expects to see green.
            Assert.Equal(1, map.GetTile(0, 1, 0));
            var camera = new Camera(32, 16);
            // The checks below fit the camera centring on (24, 8): its left edge is 24 − 32/2 = 8,
            // so the map scrolls 8 px left, and its top is 8 − 16/2 = 0.
            camera.JumpTo(24, 8);
            camera.ApplyTo(map);
            map.Render(renderer, 0, 0);
            Assert.Equal(Green, Pixel(4, 4));   // cell (1, 0), scrolled 8 px left
            Assert.Equal(Red, Pixel(4, 12));

            // Changing only Projection on the same data makes CreateMap return an
            // IsometricTileMap; IsType checks the type and casts in one step.
            again.Projection = TileProjection.Isometric;
            var iso = Assert.IsType<IsometricTileMap>(again.CreateMap(renderer, null, 32, 16, Data("level.tilemap.json")));
            // The target is cleared to black before each new render so pixels left by the previous
            // map can't satisfy the next colour check.
            Renderer.Instance.ClearScreen(0, 0, 0, 255);
            iso.Render(renderer, 0, 0);
            Assert.Equal(Green, Pixel(6, 6));   // cell (1, 0) half a tile right and down
            Assert.Equal(Black, Pixel(14, 2));
            Assert.Equal(new Point(1, 0), iso.ScreenToTile(8, 8));   // the middle of that diamond picks its cell
            // With a scroll factor of 0 on layer 0, pixel (6, 6) is still green after the map is
            // moved to (40, 40), so that layer ignored the map's location.
            iso.SetLayerScroll(0, 0f, 0f);   // a layer that stays put while the map scrolls far away
            iso.SetLocation(40, 40);
            Renderer.Instance.ClearScreen(0, 0, 0, 255);
            iso.Render(renderer, 0, 0);
            Assert.Equal(Green, Pixel(6, 6));

            // .map + .png
            var room = new BaseTileMap(renderer, null, 32, 16, Data("room"));
            room.Initialize();
            Assert.Equal((4, 3, 8), (room.MapWidth, room.MapHeight, room.TileWidth));
            // Using the rows given in B6, layer 0, column 2, row 1 is the '+' of "  + ", read as
            // tile 1.
            Assert.Equal(1, room.GetTile(0, 2, 1));
            Renderer.Instance.ClearScreen(0, 0, 0, 255);
            room.Render(renderer, 0, 0);
            // Pixel (20, 12) lies in column 20 / 8 = 2 and row 12 / 8 = 1, the same '+' cell,
            // drawn green.
            Assert.Equal(Green, Pixel(20, 12));

            // SpriteFusion export + .png: the file's last layer comes first
            var fusion = new SpriteFusionTilemap(renderer, null, 32, 16, Data("fusion"));
            fusion.Initialize();
            Assert.Equal("ground", fusion.GetLayerName(0));
            Assert.Equal(1, fusion.GetTile(1, 1, 0));
            // Layer 1 has a tile at column 1, row 0, yet IsSolidAtTile(1, 0) is false, so a tile's
            // presence alone does not make a cell solid.
            Assert.True(fusion.IsSolidAtTile(1, 1));
            Assert.False(fusion.IsSolidAtTile(1, 0));

            // a text level read through its legend
            var legend = new TextMapLegend('.').AddLayer("walls", true).Tile('#', "walls", 0).Spawn('@', "player", 1, 1).HeaderKeys("gravity");
            var level = TextMap.Load(Data("level.txt"), legend);
            Assert.Equal(("Test level", 3, 5, 3), (level.Name, level.GetHeaderInt("gravity", 0), level.Width, level.Height));
            Assert.Equal(new Point(1, 1), level.FindSpawn("player").Tile);
            // The text level gives only cells, so a GenericTileMap is sized to its 5×3 cells and
            // then receives the level's layers through AddLayersTo.
            var generic = new GenericTileMap(renderer, null, 32, 16, Data("sheet"));
            generic.Initialize(level.Width, level.Height, 8, 8);
            level.AddLayersTo(generic);
            Assert.True(generic.IsSolidAtTile(4, 2));
            Assert.False(generic.IsSolidAtTile(4, 1));

            // layers made in code
            var floor = GenericTileMap.CreateLayer(5, 3, true, "floor");
            GenericTileMap.FillMap(floor.Map, 1);
            generic.AddLayer(floor);
            // FindLayer returns the index of the added layer, which GetTile takes as its first
            // argument; every cell of the filled 5×3 floor holds 1.
            Assert.Equal(1, generic.GetTile(generic.FindLayer("floor"), 4, 1));
            var cave = GenericTileMap.GenerateCaveLayer(80, 20);
            for (int x = 0; x < 80; x++)
            {
                // Map is indexed [row, column]. In every one of the 80 columns the top cell is 1
                // and between 4 and 19 of the 20 cells are not 1, so no column is entirely solid.
                Assert.Equal(1, cave.Map[0, x]);
                Assert.InRange(Enumerable.Range(0, 20).Count(y => cave.Map[y, x] != 1), 4, 19);
            }
        }
        finally { Renderer.Instance.Shutdown(); }
    }

    [Fact]
    public void B6_ShapesCollideOnlyWhereTheyOverlapAndBoxesStopOnTiles()
    {
        // Both are 10×10; the second is turned 45° at (11, 11), so their bounding boxes overlap
        // while the shapes don't, and the false result shows the overlap test uses the shapes
        // themselves.
        var square = ConvexPolygon.CreateRectangle(10, 10);
        var diamond = ConvexPolygon.CreateRectangle(10, 10);
        diamond.SetTransform(11, 11, 45);   // the boxes around them overlap, the shapes do not
        Assert.False(square.IsColliding(diamond));
        diamond.SetLocation(8, 8);
        Assert.True(square.IsColliding(diamond));

        // No renderer is open yet, so a zero handle is passed.
        var left = new HitboxCollider(IntPtr.Zero, 8, 8);
        var right = new HitboxCollider(IntPtr.Zero, 8, 8);
        // With 8-wide boxes, an x of 6 overlaps left's 0–8 span, while an x of 9 leaves a gap.
        right.UpdateHitbox(6, 0, 0);
        Assert.True(left.IsColliding(right));
        right.UpdateHitbox(9, 0, 0);
        Assert.False(left.IsColliding(right));

        var renderer = Open(32, 16);
        try
        {
            var room = new BaseTileMap(renderer, null, 32, 16, Data("room"));   // rows "    ", "  + ", "****"
            room.Initialize();
            room.SetTileFlags(1, TileFlags.OneWay);
            // Floor row 2 starts at y 16. A 16-high box from y 0 ends exactly there, so it is not
            // solid; at 17 high it reaches one pixel into the floor.
            Assert.False(room.IsSolid(new Rectangle(0, 0, 8, 16)));   // resting flush on the floor
            Assert.True(room.IsSolid(new Rectangle(0, 0, 8, 17)));

            // The 6-high box over column 0 falls 30 px onto floor row 2 and stops at y 16 − 6 =
            // 10.
            var box = room.MoveAndCollide(new Rectangle(1, 0, 6, 6), 0, 30, out MoveHit hit);
            Assert.Equal((10, true, new Point(0, 2)), (box.Y, hit.Landed, hit.TileY));
            // x 17–23 is column 2, where the one-way '+' sits in row 1 (y 8–16), so the box stops
            // at 8 − 6 = 2.
            box = room.MoveAndCollide(new Rectangle(17, 0, 6, 6), 0, 30, out hit);
            Assert.Equal((2, true), (box.Y, hit.Landed));               // the one-way tile holds a fall
            box = room.MoveAndCollide(new Rectangle(17, 0, 6, 6), 0, 30, out hit, dropThrough: true);
            Assert.Equal(10, box.Y);
            // Row 0 is empty and the outside is not solid, so the box moves the full 30 px to the
            // right without an X hit.
            Assert.Equal(30, room.MoveAndCollide(new Rectangle(0, 0, 6, 6), 30, 0, out bool hitX, out _).X);
            Assert.False(hitX);
            room.OutsideIsSolid = true;
            // With OutsideIsSolid set, the 4-cell map is 32 px wide, so the 6-wide box stops at 32
            // − 6 = 26.
            Assert.Equal(26, room.MoveAndCollide(new Rectangle(0, 0, 6, 6), 30, 0, out hitX, out _).X);
            Assert.True(hitX);
        }
        finally { Renderer.Instance.Shutdown(); }
    }
}
