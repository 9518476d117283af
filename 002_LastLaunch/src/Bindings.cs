using SDL2;

namespace LastLaunch;

/// <summary>One row of the bindings editor: an action that can be rebound.</summary>
public sealed class BindingRow
{
    internal BindingRow(BindingTab tab, ELVIRO.ActionMap map, string action, string label)
    {
        Tab = tab;
        Map = map;
        Action = action;
        Label = label;
    }

    public BindingTab Tab { get; }
    internal ELVIRO.ActionMap Map { get; }
    public string Action { get; }
    public string Label { get; }
}

/// <summary>
/// The rebindable action maps — Player 1, Player 2 and the general controls — loaded from and saved to
/// one file per tab in the game's AppData folder.
/// </summary>
public static class Bindings
{
    /// <summary>Cells per row of each kind, keyboard and pad.</summary>
    public const int SlotsPerKind = 2;

    /// <summary>The full list of rebindable rows.</summary>
    private static readonly List<BindingRow> AllRows = [];

    /// <summary>Each action's bindings as they stood before any saved file loaded — the restore-defaults source.</summary>
    private static readonly Dictionary<BindingRow, ELVIRO.InputBinding[]> Defaults = [];

    private static bool _initialized;

    internal static void Initialize()
    {
        // The flag is set first, so rows are added once and Defaults is never retaken after the
        // saved files have loaded.
        if (_initialized) return;
        _initialized = true;

        foreach ((BindingTab tab, ELVIRO.ActionMap map) in new[] { (BindingTab.Player1, Controls.P1Map), (BindingTab.Player2, Controls.P2Map) })
        {
            Add(tab, map, "Left", "Move left");
            Add(tab, map, "Right", "Move right");
            Add(tab, map, "Up", "Up / aim / climb");
            Add(tab, map, "Down", "Down / crouch");
            Add(tab, map, "Jump", "Jump");
            Add(tab, map, "Action", "Use item / fire");
            Add(tab, map, "Drop", "Drop item");
            Add(tab, map, "PrevItem", "Previous item");
            Add(tab, map, "NextItem", "Next item");
        }

        Add(BindingTab.General, Controls.GeneralMap, "Pause", "Pause");
        Add(BindingTab.General, Controls.GeneralMap, "Swap", "Swap character");
        Add(BindingTab.General, Controls.GeneralMap, "Coop", "Player 2 join / leave");
        Add(BindingTab.General, Controls.GeneralMap, "Music", "Music on / off");
        Add(BindingTab.General, Controls.GeneralMap, "Fullscreen", "Fullscreen");

        // Snapshot taken before the saved files load below, so these stay the built-in bindings.
        // ToArray copies them, so later rebinding cannot change them.
        foreach (BindingRow row in AllRows)
            Defaults[row] = row.Map.GetBindings(row.Action).ToArray();

        foreach (BindingTab tab in Enum.GetValues<BindingTab>())
        {
            string file = FileFor(tab);
            // A missing file is silent. Only an existing file that fails to load is reported.
            if (File.Exists(file) && !MapFor(tab).Load(file))
                Console.WriteLine($"Could not read {file}; using the default controls.");
        }
    }

    private static void Add(BindingTab tab, ELVIRO.ActionMap map, string action, string label)
        => AllRows.Add(new BindingRow(tab, map, action, label));

    /// <summary>Rows shown on a tab's page, in declaration order.</summary>
    public static IReadOnlyList<BindingRow> Rows(BindingTab tab)
    {
        // The first call fills the rows. Each call returns a new list.
        Initialize();
        return AllRows.Where(r => r.Tab == tab).ToList();
    }

    public static string TabName(BindingTab tab) => tab switch
    {
        BindingTab.Player1 => "PLAYER 1", BindingTab.Player2 => "PLAYER 2", _ => "GENERAL"
    };

    /// <summary>Gamepad player of a tab's page: player one's on Player 1, player two's on Player 2, -1 (any) on General.</summary>
    public static int PadFor(BindingTab tab) => tab switch
    {
        BindingTab.Player2 => 1,
        BindingTab.Player1 => 0,
        _ => -1,
    };

    /// <summary>A row's binding in one cell: the keyboard cell or one pad slot.</summary>
    public static ELVIRO.InputBinding? Get(BindingRow row, bool pad, int slot)
    {
        List<ELVIRO.InputBinding> cells = Cells(row, pad);
        // A slot past the row's cells reads as empty. Slot must not be negative.
        return slot < cells.Count ? cells[slot] : null;
    }

    /// <summary>
    /// Assign one cell: keyboard cells hold keys and the mouse, pad cells hold buttons and stick directions.
    /// An input already held elsewhere is swapped: that cell takes this cell's previous binding, or is cleared.
    /// Pad inputs only collide on the same controller. Returns the swapped-with row's name, or null.
    /// </summary>
    public static string? Set(BindingRow row, bool pad, int slot, ELVIRO.InputBinding? input)
    {
        // Read before the swap loop, which may rewrite this row's own cells.
        ELVIRO.InputBinding? previous = Get(row, pad, slot);

        string? swapped = null;
        if (input is { } bound)
        {
            bool placed = false;
            foreach (BindingRow other in AllRows)
            {
                // The search looks in the cell kind of the input itself, not of the cell being
                // set.
                bool isPad = IsPad(bound);
                List<ELVIRO.InputBinding> cells = Cells(other, isPad);
                for (int i = 0; i < cells.Count; i++)
                {
                    // Skip the very cell being assigned, so picking its own input again is not a
                    // collision.
                    if (other == row && isPad == pad && i == slot) continue;
                    if (!SameInput(cells[i], bound, other.Tab, row.Tab)) continue;

                    List<ELVIRO.InputBinding> updated = [.. cells];
                    // The colliding cell takes this cell's old binding, moved to its own tab's
                    // controller. If this cell was empty, the colliding cell is removed.
                    if (previous is { } p) updated[i] = Retarget(p, other.Tab); else updated.RemoveAt(i);
                    Store(other, isPad, updated);
                    // Only another row counts as a swap. The tab name is prefixed only across
                    // tabs, as in "PLAYER 2 JUMP".
                    if (other != row) swapped = (other.Tab != row.Tab ? $"{TabName(other.Tab)} " : "") + other.Label.ToUpperInvariant();
                    placed = true;
                    break;
                }
                // A General pad input collides with rows on both player tabs, so the scan goes on
                // past the first hit to swap or clear each of them. In that case swapped names the
                // last one found.
                if (placed && row.Tab != BindingTab.General) break;   // a General pad input can sit on both players' rows
            }
        }

        // Rebuild this row's cells: add, replace or remove the slot, keeping the other cells in order.
        List<ELVIRO.InputBinding> cellsNow = Cells(row, pad);
        while (cellsNow.Count <= slot && input is not null) cellsNow.Add(default);
        if (input is { } value)
        {
            cellsNow[slot] = Retarget(value, row.Tab);
            // Padding with default placeholders and then removing them compacts the row. With no
            // pad cells, setting slot 1 leaves one cell, at slot 0.
            cellsNow.RemoveAll(b => b.Equals(default));
        }
        else if (slot < cellsNow.Count) cellsNow.RemoveAt(slot);
        Store(row, pad, cellsNow);
        return swapped;
    }

    /// <summary>Put a tab's bindings back to how the game ships — its defaults as they stood when they loaded.</summary>
    public static void ResetTab(BindingTab tab)
    {
        // Does nothing until Initialize has filled the rows. Only the maps change; Save writes
        // them out.
        foreach (BindingRow row in AllRows.Where(r => r.Tab == tab))
            row.Map.Bind(row.Action, Defaults[row]);
    }

    /// <summary>Write each tab to its own file, creating the folder if needed. True if every tab was written.</summary>
    public static bool Save()
    {
        bool ok = true;
        // A folder failure stops before any file is written. A failed tab still lets the remaining
        // tabs be written.
        try { Directory.CreateDirectory(Folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Console.WriteLine($"Could not create {Folder}: {e.Message}"); return false; }

        foreach (BindingTab tab in Enum.GetValues<BindingTab>())
            if (!MapFor(tab).Save(FileFor(tab)))
            {
                Console.WriteLine($"Could not save {FileFor(tab)}");
                ok = false;
            }
        return ok;
    }

    /// <summary>
    /// Recomputed on each access. The Create option makes the AppData folder itself, and
    /// CreateDirectory in Save makes the game's subfolder.
    /// </summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "LastLaunch");

    private static string FileFor(BindingTab tab) => Path.Combine(Folder, tab == BindingTab.Player1
        ? "controls_p1.json" : tab == BindingTab.Player2 ? "controls_p2.json" : "controls_general.json");

    private static ELVIRO.ActionMap MapFor(BindingTab tab) => tab == BindingTab.Player1
        ? Controls.P1Map : tab == BindingTab.Player2 ? Controls.P2Map : Controls.GeneralMap;

    /// <summary>A row's keyboard bindings, or its pad bindings. The General rows hold each pad input once per
    /// player, so their pad list shows each input only once.</summary>
    private static List<ELVIRO.InputBinding> Cells(BindingRow row, bool pad)
    {
        List<ELVIRO.InputBinding> cells = [];
        // General rows store every pad input twice, once per player, so a pad input already listed
        // by Kind and Code is skipped. Order follows the map.
        foreach (ELVIRO.InputBinding binding in row.Map.GetBindings(row.Action))
            if (IsPad(binding) == pad
                && !(pad && row.Tab == BindingTab.General && cells.Any(b => b.Kind == binding.Kind && b.Code == binding.Code)))
                cells.Add(binding);
        return cells;
    }

    /// <summary>Replace a row's bindings of the given cell kind with <paramref name="cells"/>, keeping the other cells.</summary>
    private static void Store(BindingRow row, bool pad, List<ELVIRO.InputBinding> cells)
    {
        List<ELVIRO.InputBinding> next = [.. Cells(row, !pad)];
        if (!pad)
        {
            // Keyboard cells written first, so they stay ahead of the row's pad bindings.
            next.Clear();
            next.AddRange(cells);
            // Pad bindings are copied straight from the map, not through Cells, so a General row
            // keeps both per-player copies.
            next.AddRange(row.Map.GetBindings(row.Action).Where(IsPad));
        }
        else
        {
            next.Clear();
            next.AddRange(row.Map.GetBindings(row.Action).Where(b => !IsPad(b)));
            foreach (ELVIRO.InputBinding cell in cells)
                if (row.Tab == BindingTab.General)       // answers to either player's controller
                {
                    // Each General pad cell is stored for player 0 and player 1, and Cells folds
                    // the pair back into one.
                    next.Add(WithPlayer(cell, 0));
                    next.Add(WithPlayer(cell, 1));
                }
                else next.Add(cell);
        }
        // At most 16 bindings are kept. Keyboard entries always come first, so any overflow drops
        // pad entries from the end.
        row.Map.Bind(row.Action, [.. next.Take(16)]);
    }

    /// <summary>
    /// Mouse buttons count as keyboard cells.
    /// </summary>
    public static bool IsPad(ELVIRO.InputBinding b) => b.Kind is ELVIRO.InputBindingKind.GamepadButton
                                                              or ELVIRO.InputBindingKind.GamepadAxisPositive
                                                              or ELVIRO.InputBindingKind.GamepadAxisNegative;

    /// <summary>Do two inputs collide? Pad bindings only within one tab's controller.</summary>
    private static bool SameInput(ELVIRO.InputBinding a, ELVIRO.InputBinding b, BindingTab tabA, BindingTab tabB)
    {
        if (a.Kind != b.Kind || a.Code != b.Code) return false;
        if (!IsPad(a)) return true;
        int pa = PadFor(tabA), pb = PadFor(tabB);
        // The players stored in the bindings are not compared; the tabs decide. Player tabs
        // collide only when they map to the same pad, and General (-1) collides with both, so
        // Player 1 and Player 2 may both hold A.
        return pa < 0 || pb < 0 || pa == pb;
    }

    private static ELVIRO.InputBinding Retarget(ELVIRO.InputBinding b, BindingTab tab)
    {
        int player = PadFor(tab);
        // General rows and non-pad inputs keep the binding as it is.
        return IsPad(b) && player >= 0 ? WithPlayer(b, player) : b;
    }

    /// <summary>
    /// Axis bindings keep their deadzone. Non-pad bindings come back unchanged.
    /// </summary>
    private static ELVIRO.InputBinding WithPlayer(ELVIRO.InputBinding b, int player) => b.Kind switch
    {
        ELVIRO.InputBindingKind.GamepadButton => ELVIRO.InputBinding.GamepadButton((SDL.SDL_GameControllerButton)b.Code, player),
        ELVIRO.InputBindingKind.GamepadAxisPositive => ELVIRO.InputBinding.GamepadAxisPositive((SDL.SDL_GameControllerAxis)b.Code, player, b.Deadzone),
        ELVIRO.InputBindingKind.GamepadAxisNegative => ELVIRO.InputBinding.GamepadAxisNegative((SDL.SDL_GameControllerAxis)b.Code, player, b.Deadzone),
        _ => b,
    };

    /// <summary>First key pressed this frame, Escape excluded — the listening step of the key picker.</summary>
    public static ELVIRO.InputBinding? PressedKey()
    {
        // Scancodes below A are never checked. When several keys are down, the lowest scancode
        // wins. Escape is never returned.
        for (int key = (int)SDL.SDL_Scancode.SDL_SCANCODE_A; key < (int)SDL.SDL_Scancode.SDL_NUM_SCANCODES; key++)
            if ((SDL.SDL_Scancode)key is not SDL.SDL_Scancode.SDL_SCANCODE_ESCAPE and var k && ELVIRO.Input.Pressed(k))
                return ELVIRO.InputBinding.Key(k);
        return null;
    }

    /// <summary>First gamepad button or stick direction pressed this frame, on the tab's controller (any if negative).</summary>
    public static ELVIRO.InputBinding? PressedPadInput(int pad)
    {
        for (int i = 0; i < ELVIRO.Gamepad.SlotCount; i++)
        {
            // A negative pad scans every connected slot and returns the first input found on the
            // lowest one.
            if (pad >= 0 && i != pad) continue;
            ELVIRO.GamepadState state = ELVIRO.Gamepad.GetState(i);
            if (!state.Connected) continue;
            for (int b = 0; b < 21; b++)
                if (state.Pressed((SDL.SDL_GameControllerButton)b))
                    return ELVIRO.InputBinding.GamepadButton((SDL.SDL_GameControllerButton)b, i);
            for (int a = 0; a < 6; a++)
            {
                SDL.SDL_GameControllerAxis axis = (SDL.SDL_GameControllerAxis)a;
                // Detected at 0.5 and stored with a 0.5 deadzone, so the saved binding fires at
                // the depth it was picked at.
                if (state.AxisPressed(axis, true, 0.5f))
                    return ELVIRO.InputBinding.GamepadAxisPositive(axis, i, 0.5f);
                // Trigger axes offer only their positive direction.
                if (axis is not (SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_TRIGGERLEFT or SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_TRIGGERRIGHT)
                    && state.AxisPressed(axis, false, 0.5f))
                    return ELVIRO.InputBinding.GamepadAxisNegative(axis, i, 0.5f);
            }
        }
        return null;
    }

    /// <summary>How a binding reads on its slot — the key's own label, "MOUSE n", the button's or the stick direction's name.</summary>
    public static string NameOf(ELVIRO.InputBinding b) => b.Kind switch
    {
        ELVIRO.InputBindingKind.Key => KeyName((SDL.SDL_Scancode)b.Code),
        ELVIRO.InputBindingKind.MouseButton => "MOUSE " + b.Code,
        ELVIRO.InputBindingKind.GamepadButton => ButtonName((SDL.SDL_GameControllerButton)b.Code),
        _ => AxisName((SDL.SDL_GameControllerAxis)b.Code, b.Kind == ELVIRO.InputBindingKind.GamepadAxisPositive),
    };

    /// <summary>SDL's own key label, shortened where it is long — "L SHIFT", "NUM 8", "ENTER".</summary>
    private static string KeyName(SDL.SDL_Scancode key)
    {
        string name = (SDL.SDL_GetScancodeName(key) ?? string.Empty).ToUpperInvariant();
        // When SDL gives no name, the enum name without its prefix is used, so SDL_SCANCODE_X
        // reads "X".
        if (name.Length == 0) name = key.ToString().Replace("SDL_SCANCODE_", "");
        return name switch
        {
            "RETURN" => "ENTER",
            "LEFT CTRL" => "L CTRL",
            "RIGHT CTRL" => "R CTRL",
            "LEFT SHIFT" => "L SHIFT",
            "RIGHT SHIFT" => "R SHIFT",
            "LEFT ALT" => "L ALT",
            "RIGHT ALT" => "R ALT",
            "LEFT GUI" => "L WIN",
            "RIGHT GUI" => "R WIN",
            "BACKSPACE" => "BKSP",
            "PAGEUP" => "PG UP",
            "PAGEDOWN" => "PG DN",
            _ => name.StartsWith("KEYPAD ") ? "NUM " + name[7..] : name,
        };
    }

    private static string ButtonName(SDL.SDL_GameControllerButton button) => button switch
    {
        SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_A => "A",
        SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_B => "B",
        SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_X => "X",
        SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_Y => "Y",
        SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_BACK => "BACK",
        SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_GUIDE => "GUIDE",
        SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_START => "START",
        SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_LEFTSTICK => "L3",
        SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_RIGHTSTICK => "R3",
        SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_LEFTSHOULDER => "LB",
        SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_RIGHTSHOULDER => "RB",
        SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_UP => "DPAD UP",
        SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_DOWN => "DPAD DN",
        SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_LEFT => "DPAD L",
        SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_RIGHT => "DPAD R",
        _ => button.ToString().Replace("SDL_CONTROLLER_BUTTON_", ""),
    };

    /// <summary>
    /// Positive Y reads as down.
    /// </summary>
    private static string AxisName(SDL.SDL_GameControllerAxis axis, bool positive) => axis switch
    {
        SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_LEFTX => positive ? "LS RIGHT" : "LS LEFT",
        SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_LEFTY => positive ? "LS DOWN" : "LS UP",
        SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_RIGHTX => positive ? "RS RIGHT" : "RS LEFT",
        SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_RIGHTY => positive ? "RS DOWN" : "RS UP",
        SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_TRIGGERLEFT => "LT",
        SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_TRIGGERRIGHT => "RT",
        _ => axis.ToString(),
    };
}
