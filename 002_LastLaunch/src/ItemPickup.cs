using System.Drawing;

namespace LastLaunch;

// Loose kit on the floor: walk onto one to carry it.
public sealed class ItemPickup : IWorldDrawable
{
    // How fast a tossed item flies sideways, and how high it hops when
    // tossed.
    public const float TossSpeed = 1.3f;
    public const float TossLift = 1.4f;

    private readonly LooseBody _body;

    // An item put down or spilled is already sitting on top of Wren the moment it exists. This tracks that one-time case: it registers as nothing to take until she steps off it once (leaving it a normal thing to pick back up afterwards), see Update's own use of it.
    private bool _waitForClear;

    // The key a KeyPass pickup carries, same idea as Key on a door: null for every kind a KeyPass isn't. Handed on verbatim once taken.
    public ItemKind Kind { get; }
    public string? Key { get; }
    public bool Scores { get; }

    public ItemPickup(ItemKind kind, PointF feet, bool justDropped, string? key = null,
        bool? scores = null, int toss = 0)
    {
        Kind = kind;
        // Non-pass kinds never carry a key, whatever the caller passes.
        Key = kind == ItemKind.KeyPass ? key : null;
        // Placed kit scores by default and dropped kit does not. An explicit scores overrides
        // either.
        Scores = scores ?? !justDropped;

        // A dropped item does not score unless the caller says otherwise; a
        // tossed one flies off sideways with a small hop.
        _body = new LooseBody(feet.X - 4f, feet.Y - 7f, Inventory.IconWidth, Inventory.IconHeight,
            toss * TossSpeed, toss != 0 ? -TossLift : 0f);
        _waitForClear = justDropped;
    }

    // Shifted up so a pickup's own feet sit at the point it was placed, rather than its icon's top half hanging above the floor line.
    public Rectangle Bounds => _body.Bounds;

    public bool Taken { get; private set; }
    public bool Burned { get; private set; }

    // Set when Wren walked onto this but had no room to carry it, cleared again at the start of every tick.
    public bool Refused { get; private set; }

    public void Update(Room room, Character wren)
    {
        // Cleared first so Refused reports only this tick's contact.
        Refused = false;
        _body.Update(room);
        if (_body.Landed > 1f || _body.HitWall > 0.5f)
            Sfx.PlayAt("itemland", new PointF(Bounds.X + Bounds.Width / 2f, Bounds.Bottom));

        // Checked before contact, so kit landing in lava is lost even if Wren stands on it.
        if (room.Lava.Touches(Bounds))
        {
            Burned = true;
            return;
        }

        // Kit just spilled has to be walked off before it can be walked onto: otherwise it is taken again the same frame it was dropped. Re-checked every frame while the item is still waiting: whoever dropped it may step straight back onto it, and for as long as they stand there they can't re-take it.
        bool touching = wren.Bounds.IntersectsWith(Bounds);
        // The frame she steps off only clears the wait. Taking starts from the next frame.
        if (_waitForClear) { _waitForClear = touching; return; }
        // A downed Wren, or one with no inventory, walks over kit without taking it.
        if (!touching || wren.Down || wren.Inventory is null) return;

        // A full kit re-arms the wait, so she must step off and back on to try again instead of
        // retrying every frame.
        if (wren.Inventory.Add(Kind, Key)) Taken = true;
        else { Refused = true; _waitForClear = true; }
    }

    // Draws the item's icon, bobbing a pixel up and down.
    public void Draw(int scrollX, int scrollY, int tick)
    {
        // Alternates every 20 ticks between resting and one pixel raised.
        int bob = tick / 20 % 2;
        Inventory.DrawIcon(Kind, Bounds.X - scrollX, Bounds.Y - scrollY - bob, tick, Key);
    }

    public bool DrawsOn(DrawLayer layer) => layer == DrawLayer.Pickups;

    public void Draw(DrawLayer layer, in DrawContext view) => Draw(view.ScrollX, view.ScrollY, view.Tick);

    void IWorldDrawable.Draw(DrawLayer layer, in DrawContext view) => Draw(layer, in view);
}
