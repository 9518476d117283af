using ELVIRO;
using static SDL2.SDL;
using static LastLaunch.Palette;

namespace LastLaunch;

// The four-slot kit Wren carries. Pickups sit loose on the stone and she walks onto them to take them; the readout on the Play screen draws these slots, and the selection moves between them.
public sealed class Inventory
{
    /// <summary>
    /// Sizes both _items and _keys. Every loop and the Cycle wrap assume this count.
    /// </summary>
    public const int Slots = 4;

    // How much a med patch puts back.
    public const float MedPatchHeal = 40f;

    // The key name that opens every door.
    public const string MasterKey = "*";

    // What a carried item looks like drawn small, in its slot on the HUD and standing loose on the ground.
    public const int IconWidth = 8;
    public const int IconHeight = 7;

    // What each slot holds. A slot that held something is emptied to ItemKind.None.
    private readonly ItemKind[] _items = new ItemKind[Slots];

    // The key name carried in each slot, kept BESIDE _items rather than folded into ItemKind itself, so every switch over ItemKind stays as it is.
    private readonly string?[] _keys = new string?[Slots];

    /// <summary>
    /// Always within 0..Slots-1, since Add, Restore and Cycle each keep it there. The selected slot
    /// may still be empty.
    /// </summary>
    public int Selected { get; private set; }
    public ItemKind this[int slot] => _items[slot];
    public ItemKind SelectedItem => _items[Selected];

    // The key name the slot carries: null for a pass with no name, and for anything in a slot that carries none.
    public string? KeyOf(int slot) => _keys[slot];
    public string? SelectedKey => _keys[Selected];
    public bool Full => Array.IndexOf(_items, ItemKind.None) < 0;
    public bool Has(ItemKind kind) => Array.IndexOf(_items, kind) >= 0;

    // Puts an item into the first empty slot and selects it. False when every slot is taken.
    public bool Add(ItemKind kind, string? key = null)
    {
        var slot = Array.IndexOf(_items, ItemKind.None);
        if (slot < 0) return false;
        _items[slot] = kind;
        _keys[slot] = key;
        Selected = slot;
        return true;
    }

    // Whether a carried pass opens a door keyed doorKey (see PassSlotFor for the rule).
    public bool HasPassFor(string? doorKey) => PassSlotFor(doorKey) >= 0;

    // The lenient check: any carried pass will do, named or not.
    public bool HasAnyPass => Has(ItemKind.KeyPass);

    // Removes exactly one pass able to open doorKey. HasPassFor and RemovePassFor stay separate so a caller can peek before committing.
    public bool RemovePassFor(string? doorKey)
    {
        // Selected is left where it was, so it can point at the slot just emptied.
        int slot = PassSlotFor(doorKey);
        if (slot < 0) return false;
        _items[slot] = ItemKind.None;
        _keys[slot] = null;
        return true;
    }

    // The slot a door keyed doorKey takes its pass from: a pass carried under that exact name, else the first master pass. Kept in one place so the two callers can't disagree.
    private int PassSlotFor(string? doorKey)
    {
        // The fallback slot: for a named door, the first master pass; for an unnamed door, the
        // first pass of any name.
        int firstMaster = -1;
        for (int i = 0; i < Slots; i++)
        {
            if (_items[i] != ItemKind.KeyPass) continue;
            string? carried = _keys[i];
            // A door with no key name prefers a pass with no name, and otherwise takes the first pass carried.
            if (doorKey is null)
            {
                if (carried is null) return i;
                // Not only masters: an unnamed door takes any named pass when no unnamed one is
                // carried.
                firstMaster = firstMaster < 0 ? i : firstMaster;
                continue;
            }
            // An exact name, compared case-insensitively, wins over a master in an earlier slot. A
            // master is spent only when nothing matches.
            if (carried is not null && string.Equals(carried, doorKey, StringComparison.OrdinalIgnoreCase)) return i;
            // The master name itself compares exactly, and an unnamed pass never opens a named
            // door.
            if (carried == MasterKey && firstMaster < 0) firstMaster = i;
        }
        return firstMaster;
    }

    public bool Remove(ItemKind kind)
    {
        var slot = Array.IndexOf(_items, kind);
        if (slot < 0) return false;
        _items[slot] = ItemKind.None;
        _keys[slot] = null;
        return true;
    }

    // Put back what a save recorded, slot for slot and in the order it was
    // carried, so a resumed game does not re-allocate slots by whatever order
    // a loader happens to read its lines in. A slot recorded as empty, or not
    // recorded at all, is left empty.
    public void Restore(IList<(ItemKind Kind, string? Key)>? slots, int selected)
    {
        for (int i = 0; i < Slots; i++)
        {
            (var kind, var key) = slots is not null && i < slots.Count ? slots[i] : (ItemKind.None, (string?)null);
            _items[i] = kind;
            // Keys survive only on passes, so a recorded key on any other kind is dropped.
            _keys[i] = kind == ItemKind.KeyPass ? key : null;
        }
        // An out-of-range saved selection lands on the nearest end, e.g. 7 becomes 3.
        Selected = Math.Clamp(selected, 0, Slots - 1);
    }

    // Removes whatever's selected, returning it so the caller can decide what using it actually does. The slot empties either way.
    public ItemKind TakeSelected() => TakeSelected(out _);
    public ItemKind TakeSelected(out string? key)
    {
        // An empty slot returns ItemKind.None and a null key.
        var kind = _items[Selected];
        key = _keys[Selected];
        _items[Selected] = ItemKind.None;
        _keys[Selected] = null;
        return kind;
    }

    /// <summary>
    /// Reducing step first keeps the sum non-negative for any step: from slot 0, step -5 gives (0 +
    /// -1 + 4) % 4 = 3.
    /// </summary>
    public void Cycle(int step) => Selected = (Selected + step % Slots + Slots) % Slots;

    // Upper-cased so each key's name is unmistakable at a glance.
    public static string NameOf(ItemKind kind, string? key = null) => kind switch
    {
        ItemKind.ArcPistol => "ARC PISTOL",
        ItemKind.MedPatch => "MED PATCH",
        ItemKind.KeyPass => key is null ? "KEY PASS" : (key == MasterKey ? "MASTER" : key.ToUpperInvariant()) + " KEY PASS",
        _ => string.Empty,
    };

    // A KeyPass's card is coloured by its own named key: a handful of colour names map to their colour, the reserved MasterKey has its own, and any other name gets a hue derived from its own letters.
    // The same key name always renders to the same colour, but which one an individual name maps to is arbitrary.
    private static readonly Dictionary<string, SDL_Color> KeyColours = new(StringComparer.OrdinalIgnoreCase)
    {
        // A handful the authors reach for by hand, so they aren't left to the name-hash (see KeyColour) to land somewhere unrecognisable.
        ["red"] = SDLColors.FromRgb(214, 64, 56),
        ["orange"] = SDLColors.FromRgb(232, 132, 48),
        ["yellow"] = SDLColors.FromRgb(232, 206, 64),
        ["gold"] = SDLColors.FromRgb(226, 180, 60),
        ["green"] = SDLColors.FromRgb(84, 186, 84),
        ["cyan"] = SDLColors.FromRgb(72, 200, 214),
        ["blue"] = SDLColors.FromRgb(72, 124, 226),
        ["purple"] = SDLColors.FromRgb(156, 92, 210),
        ["violet"] = SDLColors.FromRgb(156, 92, 210),
        ["pink"] = SDLColors.FromRgb(232, 120, 180),
        ["white"] = SDLColors.FromRgb(226, 228, 232),
        ["grey"] = SDLColors.FromRgb(140, 144, 154),
        ["gray"] = SDLColors.FromRgb(140, 144, 154),
        ["black"] = SDLColors.FromRgb(70, 72, 82),
        [MasterKey] = SDLColors.FromRgb(240, 240, 250),
    };

    public static SDL_Color KeyColour(string? key)
    {
        if (key is null) return CardBody;
        // The table ignores case and the name is trimmed, so " Red" reads as red.
        if (KeyColours.TryGetValue(key.Trim(), out var named)) return named;

        // The multiply wraps at 32 bits in C#'s default unchecked context, and that wrap is part
        // of the hash. Hashing the lowercased name gives "Teal" and "teal" one hue.
        uint hash = 2166136261; // FNV-1a, kept inline rather than reaching for HashCode, whose value differs between runs, so a name's colour never changes.
        foreach (char c in key.Trim().ToLowerInvariant())
        {
            hash = (hash ^ c) * 16777619u;
        }
        // 360 degrees of fully-saturated hue, scaled into a 70-230 channel range.
        double hue = (hash % 360) / 60.0, chroma = 1 - Math.Abs(hue % 2 - 1);
        // Hue picks one of six sextants. For example, hash % 360 = 200 gives hue 3.33 and chroma
        // 0.67, so (0, 0.67, 1) becomes the bytes (70, 176, 230).
        var (r, g, b) = hue switch
        {
            < 1 => (1, chroma, 0d),
            < 2 => (chroma, 1, 0d),
            < 3 => (0d, 1, chroma),
            < 4 => (0d, chroma, 1),
            < 5 => (chroma, 0d, 1),
            _ => (1d, 0d, chroma),
        };
        // Channels stay within 70..230, so a hashed card is never pure black or white. The byte
        // cast truncates.
        return SDLColors.FromRgb((byte)(70 + r * 160), (byte)(70 + g * 160), (byte)(70 + b * 160));
    }

    // How much darker to draw a card's own marking bar than its body, so the two halves stay legible without needing a separate authored colour per named key.
    private static SDL_Color Darker(SDL_Color c) => SDLColors.FromRgb((byte)(c.r * 3 / 4), (byte)(c.g * 3 / 4), (byte)(c.b * 3 / 4));

    // The icons' colours, kept together so one edit retunes the lot.
    private static readonly SDL_Color Outline = Palette.Ink;
    private static readonly SDL_Color Steel = SDLColors.FromRgb(118, 124, 138);
    private static readonly SDL_Color SteelDark = SDLColors.FromRgb(62, 66, 78);
    private static readonly SDL_Color SteelLight = SDLColors.FromRgb(176, 184, 198);
    private static readonly SDL_Color PatchWhite = SDLColors.FromRgb(226, 228, 232);
    private static readonly SDL_Color PatchShade = SDLColors.FromRgb(160, 164, 176);
    private static readonly SDL_Color Cross = SDLColors.FromRgb(214, 52, 52);
    private static readonly SDL_Color CardBody = SDLColors.FromRgb(226, 168, 60);
    private static readonly SDL_Color CardShade = SDLColors.FromRgb(168, 112, 40);
    private static readonly SDL_Color Chip = SDLColors.FromRgb(236, 220, 150);

    // Drawn small, pixel by pixel, at the 8x7 a loose pickup sits at. The pistol's tip pulses with the tick, the med patch is the white patch with a red cross, and a key pass is a card with a dark marking bar and a blinking chip. A named key's card carries that name's colour (see KeyColour) instead of the default amber.
    public static void DrawIcon(ItemKind kind, int x, int y, int tick, string? key = null)
    {
        switch (kind)
        {
            case ItemKind.ArcPistol:
                // The pistol is five rows tall. Moving it down two puts its bottom on the seventh
                // icon row, as the card's is.
                y += 2;
                Palette.Fill(x, y, 7, 3, Outline); Palette.Fill(x, y + 2, 4, 3, Outline);
                Palette.Fill(x + 1, y + 1, 5, 1, Steel); Palette.Fill(x + 1, y + 1, 1, 1, SteelLight);
                Palette.Fill(x + 1, y + 2, 2, 2, SteelDark);
                // Glow swings between 150 and 255. Blue stays full and red runs at half the glow.
                var glow = 150 + (int)(105 * (0.5 + 0.5 * Math.Sin(tick * 0.15)));
                Palette.Fill(x + 6, y + 1, 1, 1, SDLColors.FromRgb((byte)(glow / 2), (byte)glow, 255));
                break;
            case ItemKind.MedPatch:
                Palette.Fill(x, y, 8, 7, Outline);
                Palette.Fill(x + 1, y + 1, 6, 5, PatchWhite); Palette.Fill(x + 1, y + 5, 6, 1, PatchShade);
                Palette.Fill(x + 3, y + 2, 2, 3, Cross); Palette.Fill(x + 2, y + 3, 4, 1, Cross);
                break;
            case ItemKind.KeyPass:
                y += 1;
                Palette.Fill(x, y, 8, 6, Outline);
                var body = KeyColour(key);
                // An unnamed card keeps its authored shade. A named one shades with three quarters
                // of its own colour.
                Palette.Fill(x + 1, y + 1, 6, 4, body); Palette.Fill(x + 1, y + 4, 6, 1, key == null ? CardShade : Darker(body));
                // The chip flips every 30 ticks, which is half a second at
                // GameTime.TicksPerSecond.
                Palette.Fill(x + 1, y + 2, 6, 1, Outline); Palette.Fill(x + 5, y + 3, 1, 1, tick / 30 % 2 == 0 ? Chip : CardShade);
                break;
        }
    }
}
