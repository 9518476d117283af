/*
 * Builds the game's input bindings and the screen for rebinding them. PlayerControls binds one
 * player's named actions in a given ActionMap, with keys and one pad index, or joins two such sets
 * with OR so one solo player can use either. Controls holds the static maps and bindings: two
 * player maps, a general map for pause, swap, co-op, fullscreen and music, and a private menu map;
 * its static constructor calls Bindings.Initialize once every field initializer has run.
 * ControlsState shows one tab's rows as a grid of four cells. GameLogic moves the cursor, arms a
 * timed capture of a key or pad input through Bindings, and saves on Back before returning to the
 * title screen. Render redraws from the same _tab, _row, _col and _listen fields every frame.
 */
using System;
using System.Collections.Generic;
using ELVIRO;
using SDL2;
using static SDL2.SDL;
using static System.Console;

namespace LastLaunch
{
    /// <summary>
    /// One player's controls. In co-op each player has their own set; in solo
    /// either keyboard set works for the one player, so every binding checks
    /// both maps.
    /// </summary>
    public sealed class PlayerControls
    {
        /// <summary>
        /// Set only on a single-set instance; on an instance from Either every binding field stays
        /// null.
        /// </summary>
        private readonly ActionBinding _left, _right, _up, _down;
        private readonly ActionBinding _jump, _action, _drop;
        private readonly ActionBinding _prevItem, _nextItem;

        /// <summary>
        /// Set only by the joining constructor; a non-null _a marks the instance as combined.
        /// </summary>
        private readonly PlayerControls _a, _b;

        private PlayerControls(PlayerControls a, PlayerControls b) { _a = a; _b = b; }

        /// <summary>Held or jumped if either set does.</summary>
        public static PlayerControls Either(PlayerControls a, PlayerControls b) => new PlayerControls(a, b);

        /// <summary>
        /// Only _a is tested, so every property of a combined instance reads _a and _b and never
        /// touches its own null binding fields.
        /// </summary>
        private bool Combined => _a != null;

        /// <summary>
        /// Binds each action under its name in the given map, with keyboard keys plus buttons and
        /// stick halves on pad index `pad`. Two PlayerControls built on one map would bind the same
        /// names twice in it.
        /// </summary>
        internal PlayerControls(ActionMap map, int pad,
            SDL_Scancode left, SDL_Scancode right, SDL_Scancode up, SDL_Scancode down,
            SDL_Scancode jump, SDL_Scancode jumpAlt, SDL_Scancode action, SDL_Scancode drop,
            SDL_Scancode prevItem, SDL_Scancode nextItem)
        {
            // Pad jump is A. Action sits beside it (X), and drop is B.
            _left     = map.Bind("Left",     InputBinding.Key(left),     InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_LEFT, pad),  InputBinding.GamepadAxisNegative(SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_LEFTX, pad));
            _right    = map.Bind("Right",    InputBinding.Key(right),    InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_RIGHT, pad), InputBinding.GamepadAxisPositive(SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_LEFTX, pad));
            _up       = map.Bind("Up",       InputBinding.Key(up),       InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_UP, pad),    InputBinding.GamepadAxisNegative(SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_LEFTY, pad));
            _down     = map.Bind("Down",     InputBinding.Key(down),     InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_DOWN, pad),  InputBinding.GamepadAxisPositive(SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_LEFTY, pad));
            // Jump takes two keyboard keys, jump and jumpAlt, plus A.
            _jump     = map.Bind("Jump",     InputBinding.Key(jump),     InputBinding.Key(jumpAlt),                                                                InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_A, pad));
            _action   = map.Bind("Action",   InputBinding.Key(action),                                                                                            InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_X, pad));
            _drop     = map.Bind("Drop",     InputBinding.Key(drop),                                                                                              InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_B, pad));
            _prevItem = map.Bind("PrevItem", InputBinding.Key(prevItem),                                                                                          InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_LEFTSHOULDER, pad));
            _nextItem = map.Bind("NextItem", InputBinding.Key(nextItem),                                                                                          InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_RIGHTSHOULDER, pad));
        }

        /// <summary>
        /// Held-style members read the binding's Down and the *Pressed members read its Pressed. A
        /// combined instance ORs the two sets recursively, so Solo answers to P1 keys, P2 keys and
        /// both pads.
        /// </summary>
        public bool Left      => Combined ? _a.Left      || _b.Left      : _left.Down;
        public bool Right     => Combined ? _a.Right     || _b.Right     : _right.Down;
        public bool Up        => Combined ? _a.Up        || _b.Up        : _up.Down;
        public bool UpPressed => Combined ? _a.UpPressed || _b.UpPressed : _up.Pressed;
        public bool Down      => Combined ? _a.Down      || _b.Down      : _down.Down;

        public bool JumpPressed => Combined ? _a.JumpPressed || _b.JumpPressed : _jump.Pressed;
        public bool JumpHeld    => Combined ? _a.JumpHeld    || _b.JumpHeld    : _jump.Down;

        public bool ActionPressed => Combined ? _a.ActionPressed || _b.ActionPressed : _action.Pressed;
        public bool ActionHeld    => Combined ? _a.ActionHeld    || _b.ActionHeld    : _action.Down;
        public bool DropPressed   => Combined ? _a.DropPressed   || _b.DropPressed   : _drop.Pressed;

        public bool PrevItemPressed => Combined ? _a.PrevItemPressed || _b.PrevItemPressed : _prevItem.Pressed;
        public bool NextItemPressed => Combined ? _a.NextItemPressed || _b.NextItemPressed : _nextItem.Pressed;
    }

    public static class Controls
    {
        // Pad 0 is Wren, pad 1 is Hollis.
        internal static readonly ActionMap P1Map = new ActionMap();
        /// <summary>
        /// P1Map and P2Map each hold one player's actions; GeneralMap holds pause, swap, co-op,
        /// fullscreen and music; MenuMap holds confirm, back, story and help.
        /// </summary>
        internal static readonly ActionMap P2Map = new ActionMap();
        internal static readonly ActionMap GeneralMap = new ActionMap();
        private static readonly ActionMap MenuMap = new ActionMap();

        /// <summary>
        /// Player one: WASD moves, Space or K jumps, J is action, L drops, Q and E change item, pad
        /// 0.
        /// </summary>
        public static readonly PlayerControls P1 = new PlayerControls(P1Map, 0,
            SDL_Scancode.SDL_SCANCODE_A, SDL_Scancode.SDL_SCANCODE_D, SDL_Scancode.SDL_SCANCODE_W, SDL_Scancode.SDL_SCANCODE_S,
            SDL_Scancode.SDL_SCANCODE_SPACE, SDL_Scancode.SDL_SCANCODE_K, SDL_Scancode.SDL_SCANCODE_J, SDL_Scancode.SDL_SCANCODE_L,
            SDL_Scancode.SDL_SCANCODE_Q, SDL_Scancode.SDL_SCANCODE_E);

        /// <summary>
        /// Player two: arrow keys move, right Ctrl or keypad 0 jumps, right Shift is action, keypad
        /// 1 drops, keypad 7 and 9 change item, pad 1.
        /// </summary>
        public static readonly PlayerControls P2 = new PlayerControls(P2Map, 1,
            SDL_Scancode.SDL_SCANCODE_LEFT, SDL_Scancode.SDL_SCANCODE_RIGHT, SDL_Scancode.SDL_SCANCODE_UP, SDL_Scancode.SDL_SCANCODE_DOWN,
            SDL_Scancode.SDL_SCANCODE_RCTRL, SDL_Scancode.SDL_SCANCODE_KP_0, SDL_Scancode.SDL_SCANCODE_RSHIFT, SDL_Scancode.SDL_SCANCODE_KP_1,
            SDL_Scancode.SDL_SCANCODE_KP_7, SDL_Scancode.SDL_SCANCODE_KP_9);

        /// <summary>
        /// Static initializers run in textual order, so Solo must stay below P1 and P2. Declared
        /// above them it would be built from two nulls, Combined would be false and every property
        /// would dereference a null binding.
        /// </summary>
        public static readonly PlayerControls Solo = PlayerControls.Either(P1, P2);

        // Menus: Return, keypad Enter or Space confirms; Esc or Back on the first pad goes back.
        private static readonly ActionBinding ConfirmAction = MenuMap.Bind("Confirm",
            InputBinding.Key(SDL_Scancode.SDL_SCANCODE_RETURN), InputBinding.Key(SDL_Scancode.SDL_SCANCODE_KP_ENTER), InputBinding.Key(SDL_Scancode.SDL_SCANCODE_SPACE),
            InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_A, 0), InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_START, 0));
        /// <summary>
        /// Back listens to pad 0 only; Back on pad 1 is taken by the co-op toggle below.
        /// </summary>
        private static readonly ActionBinding BackAction = MenuMap.Bind("Back", InputBinding.Key(SDL_Scancode.SDL_SCANCODE_ESCAPE), InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_BACK, 0));
        // Pause (P, or Start on either pad) lives in the general map, not the menu map.
        private static readonly ActionBinding PauseAction = GeneralMap.Bind("Pause",
            InputBinding.Key(SDL_Scancode.SDL_SCANCODE_P), InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_START, 0), InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_START, 1));
        /// <summary>
        /// Tab or Y on pad 0.
        /// </summary>
        private static readonly ActionBinding SwapAction = GeneralMap.Bind("Swap", InputBinding.Key(SDL_Scancode.SDL_SCANCODE_TAB), InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_Y, 0));
        /// <summary>
        /// F2 or Back on the second pad.
        /// </summary>
        private static readonly ActionBinding CoopAction = GeneralMap.Bind("Coop", InputBinding.Key(SDL_Scancode.SDL_SCANCODE_F2), InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_BACK, 1));
        /// <summary>
        /// Fullscreen and Music have keyboard bindings only.
        /// </summary>
        private static readonly ActionBinding FullscreenAction = GeneralMap.Bind("Fullscreen", InputBinding.Key(SDL_Scancode.SDL_SCANCODE_F11));
        private static readonly ActionBinding MusicAction = GeneralMap.Bind("Music", InputBinding.Key(SDL_Scancode.SDL_SCANCODE_M));

        /// <summary>
        /// Each flag reports its binding's Pressed, a one-off press, not a held state.
        /// </summary>
        public static bool Confirm => ConfirmAction.Pressed;
        public static bool Back => BackAction.Pressed;
        public static bool Pause => PauseAction.Pressed;
        public static bool Swap => SwapAction.Pressed;
        public static bool ToggleCoop => CoopAction.Pressed;
        public static bool MuteMusic => MusicAction.Pressed;

        /// <summary>Next on a story card: Return, keypad Enter, or Start on either pad.</summary>
        private static readonly ActionBinding StoryAction = MenuMap.Bind("Story",
            InputBinding.Key(SDL_Scancode.SDL_SCANCODE_RETURN), InputBinding.Key(SDL_Scancode.SDL_SCANCODE_KP_ENTER),
            InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_START, 0), InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_START, 1));
        /// <summary>
        /// Unlike Confirm, this leaves out Space and A, and it takes Start on pad 1 as well as pad
        /// 0.
        /// </summary>
        public static bool StoryNext => StoryAction.Pressed;

        /// <summary>
        /// Next on a story card while paused: also takes Space and A on either pad.
        /// </summary>
        private static readonly ActionBinding StoryPausedAction = MenuMap.Bind("StoryPaused",
            InputBinding.Key(SDL_Scancode.SDL_SCANCODE_RETURN), InputBinding.Key(SDL_Scancode.SDL_SCANCODE_KP_ENTER),
            InputBinding.Key(SDL_Scancode.SDL_SCANCODE_SPACE),
            InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_START, 0), InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_START, 1),
            InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_A, 0), InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_A, 1));
        public static bool StoryNextPaused => StoryPausedAction.Pressed;

        /// <summary>
        /// H, F1, or X on pad 0; X on pad 0 is also player one's Action binding in P1Map.
        /// </summary>
        private static readonly ActionBinding HelpAction = MenuMap.Bind("Help", InputBinding.Key(SDL_Scancode.SDL_SCANCODE_H), InputBinding.Key(SDL_Scancode.SDL_SCANCODE_F1), InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_X, 0));
        public static bool Help => HelpAction.Pressed;
        public static bool Fullscreen => FullscreenAction.Pressed;

        static Controls()
        {
            // Runs after every static field initializer above, so all bindings already exist in
            // their maps when this is called.
            Bindings.Initialize();
        }
    }

    /// <summary>
    /// View and rebind one tab's actions: two keyboard slots and two
    /// controller slots per action. Bindings are saved on leaving.
    /// </summary>
    public sealed class ControlsState : BaseState
    {
        /// <summary>
        /// Layout constants, in pixels.
        /// </summary>
        private const int W = 384, H = 216;
        private const int PanelX = 10, PanelY = 6, PanelW = 364, PanelH = 204;
        private const int RowsTop = 64, RowH = 13, LabelX = 22;
        /// <summary>
        /// Horizontal centres of the four cells: two keyboard slots, then two controller slots. The
        /// KB header sits at (168+222)/2 = 195 and the controller header at (284+338)/2 = 311.
        /// </summary>
        private static readonly int[] CellCenters = { 168, 222, 284, 338 };
        private const int CellW = 52;

        /// <summary>
        /// Listen counts this down once per GameLogic call.
        /// </summary>
        private const int ListenTicks = 300; // 5 seconds to press something.

        /// <summary>
        /// Starts at default(BindingTab), the enum's zero value.
        /// </summary>
        private BindingTab _tab;
        private IReadOnlyList<BindingRow> _rows;

        /// <summary>
        /// _row runs from 0 to _rows.Count. _col runs 0 to 3; columns at or past SlotsPerKind are
        /// controller slots, and _col % SlotsPerKind is the slot within its kind.
        /// </summary>
        private int _row, _col;   // _row == _rows.Count means "reset this tab".
        private int _listen;      // Ticks left to capture a key; 0 = not listening.
        /// <summary>
        /// Shown in the footer while _messageTicks is above zero.
        /// </summary>
        private string _message;
        private int _messageTicks;
        /// <summary>
        /// Counts every tick, even swallowed ones; only the blinking listen prompt reads it.
        /// </summary>
        private int _tick;
        private const int CapH = 11;
        private bool _justOpened = true; // Swallow the click that chose this screen.

        public ControlsState(object sender, object[] args) : base(sender, args)
        {
            // Loads the rows of the default tab; the cursor starts on row 0, column 0.
            _rows = Bindings.Rows(_tab);
        }

        public override void Initialize() { }
        public override void Terminate() { }

        private bool OnResetLine => _row == _rows.Count;

        /// <summary>
        /// Counters advance before any early return, so the message timer still runs during the
        /// swallowed first tick and during a listen.
        /// </summary>
        public override void GameLogic(object sender, SDL_Event e)
        {
            _tick++;
            if (_messageTicks > 0) _messageTicks--;

            // The first tick has nothing to collect: the input that picked this
            // screen may still read as a fresh press. Eat that one tick.
            if (_justOpened) { _justOpened = false; return; }

            // While listening, all menu input is skipped, so the key being captured cannot also
            // move the cursor or leave the screen.
            if (_listen > 0) { Listen(); return; }

            if (MenuInput.Back)
            {
                // A failed save is only logged; the screen still exits and the changes stay in
                // memory.
                if (!Bindings.Save())
                    WriteLine("Controls could not be saved; they apply until the game is closed.");
                RaiseStateEvent(this, new ELVIRO.Interfaces.StateEventArgs(ELVIRO.Interfaces.StateStatusCodes.ExitedNormally, Screen.Title, "FromControls"));
                return;
            }

            if (MenuInput.PrevTab || MenuInput.NextTab)
            {
                var all = (BindingTab[])Enum.GetValues(typeof(BindingTab));
                // Adding Length - 1 steps back by one without going negative, e.g. three tabs at
                // index 0: (0 + 2) % 3 = 2. The tab's integer value is used as its index into the
                // GetValues array.
                _tab = all[((int)_tab + (MenuInput.NextTab ? 1 : all.Length - 1)) % all.Length];
                _rows = Bindings.Rows(_tab);
                // The new tab may have fewer rows; clamping to Count keeps _row valid, e.g. row 7
                // on a five-row tab becomes 5, the reset line.
                _row = Math.Min(_row, _rows.Count);
                Sfx.Play("menumove");
                return;
            }

            // Each direction is tested on its own, so opposite presses on one tick cancel out,
            // each still playing its sound.
            if (MenuInput.Up)    Move(-1, 0);
            if (MenuInput.Down)  Move(1, 0);
            if (MenuInput.Left)  Move(0, -1);
            if (MenuInput.Right) Move(0, 1);

            // Confirm on "reset this tab" restores this tab's defaults; elsewhere it starts listening.
            if (MenuInput.Confirm)
            {
                // The select sound plays for all three outcomes below, including the no-controller
                // refusal.
                Sfx.Play("menuselect");
                if (OnResetLine)
                {
                    // Only this tab's bindings go back to their defaults; the other tabs keep
                    // their changes.
                    Bindings.ResetTab(_tab);
                    Say("DEFAULTS RESTORED FOR " + Bindings.TabName(_tab));
                }
                else if (_col >= Bindings.SlotsPerKind && Gamepad.ConnectedCount == 0)
                    // No controller to press a button on: say so rather than
                    // arming a five-second listen nothing can answer.
                    Say("NO CTRLR CONNECTED");
                else
                    _listen = ListenTicks;      // Next frame's keypress or button is captured.
            }
            else if (MenuInput.Clear && !OnResetLine)
                Bindings.Set(_rows[_row], _col >= Bindings.SlotsPerKind, _col % Bindings.SlotsPerKind, null);   // X clears the cell.
        }

        /// <summary>
        /// The row wraps over Count + 1 lines, the reset line included; adding Count + 1 keeps the
        /// sum non-negative, e.g. with 6 rows, going up from row 0 gives (0 - 1 + 7) % 7 = 6, the
        /// reset line. The column clamps instead of wrapping.
        /// </summary>
        private void Move(int dRow, int dCol)
        {
            _row = (_row + dRow + _rows.Count + 1) % (_rows.Count + 1);
            _col = Math.Clamp(_col + dCol, 0, 3);
            Sfx.Play("menumove");
        }

        /// <summary>
        /// Runs once per tick while _listen &gt; 0. The input is polled before the Esc and timeout
        /// checks, but either check cancels even when something was pressed on that tick.
        /// </summary>
        private void Listen()
        {
            bool pad = _col >= Bindings.SlotsPerKind;
            // Controller columns poll only the pad PadFor gives for this tab; keyboard columns
            // take any key.
            var got = pad ? Bindings.PressedPadInput(Bindings.PadFor(_tab)) : Bindings.PressedKey();
            // Esc cancels rather than being capturable; running out of time cancels too.
            if (!Input.Pressed(SDL_Scancode.SDL_SCANCODE_ESCAPE) && --_listen != 0)
            {
                // Reached when Esc is not down and the countdown has not just hit zero; with
                // nothing pressed yet, keep waiting.
                if (got == null) return;
            }
            else
            {
                // Esc, or the call that brings the countdown to zero, e.g. the 300th tick, ends
                // the listen without changing anything.
                _listen = 0;
                Say("NOT CHANGED");
                return;
            }

            _listen = 0;
            var row = _rows[_row];
            // Set returns null when the input was free; otherwise its result names the binding
            // that gave the input up, and the message reports a swap.
            var other = Bindings.Set(row, pad, _col % Bindings.SlotsPerKind, got.Value);
            string name = Bindings.NameOf(got.Value);
            Say(other == null ? name + " SET FOR " + row.Label.ToUpperInvariant() : name + " SWAPPED WITH " + other);
            Sfx.Play("menuselect");
        }

        /// <summary>
        /// 180 ticks.
        /// </summary>
        private void Say(string text) { _message = text; _messageTicks = 180; } // 3 s.

        /// <summary>
        /// Draws back to front: title background, dimming, translucent panel, tab strip, pad
        /// status, header, rows, footer.
        /// </summary>
        public override void Render(object sender)
        {
            TitleState.DrawBackground();
            Palette.Dim(170);

            // Blending is on only for fills with alpha (PanelFill, Stripe, SelectedRow) and off
            // again afterwards, so later opaque fills overwrite rather than mix.
            Blend(true);
            Palette.Fill(PanelX, PanelY, PanelW, PanelH, PanelFill);
            Blend(false);
            Palette.Outline(PanelX, PanelY, PanelW, PanelH, PanelEdge);

            Fonts.Medium("CONTROLS", LabelX, 10, Palette.Amber, false);

            // Tab strip with the leader buttons beside it.
            int x = 120;
            const int tabTop = 14;
            // Tabs start at x 120 and each advances by its label width plus 16; the current one is
            // white with a 2-pixel amber underline at y 26.
            foreach (BindingTab tab in Enum.GetValues(typeof(BindingTab)))
            {
                string label = Bindings.TabName(tab);
                int w = Fonts.SmallWidth(label);
                bool on = tab == _tab;
                Fonts.Small(label, x, tabTop + 1, on ? Palette.White : Dim, false);
                if (on) Palette.Fill(x, 26, w, 2, Palette.Amber);
                x += w + 16;
            }
            // The Q and E caps follow the last tab, placed from the x the loop left behind.
            DrawCap("Q", x - 4, tabTop, false, maxWidth: 48); DrawCap("E", x + 10, tabTop, false, maxWidth: 48); Fonts.Small("/ LB RB", x + 24, tabTop + 1, Dim, false);

            Palette.Fill(18, 32, PanelW - 18 * 2, 1, Rule);
            Fonts.Small(_tab == BindingTab.Player1 ? "Wren in co-op. Solo: both sets work." : _tab == BindingTab.Player2 ? "Hollis in co-op. Solo: both sets work." : "Shared by both players.",
                LabelX, 36, Palette.Grey, false);
            // Connection state of the controller(s) this tab uses, as a light by the header.
            DrawPadStatus(36);

            int head = 49;
            Fonts.Small("ACTION", LabelX, head, Dim, false);
            Fonts.Small("KB", (CellCenters[0] + CellCenters[1]) / 2, head, Dim, true);
            // A negative PadFor means the tab takes any controller; otherwise the header shows the
            // pad number counted from 1.
            int active = Bindings.PadFor(_tab);
            Fonts.Small(active < 0 ? "ANY CTRLR" : "CTRLR " + (active + 1), (CellCenters[2] + CellCenters[3]) / 2, head, Dim, true);
            Palette.Fill(18, 61, PanelW - 18 * 2, 1, Rule);

            // Runs to Count inclusive: the extra last line is the reset line.
            for (int row = 0; row <= _rows.Count; row++)
            {
                // Row r sits at 64 + 13r, e.g. row 3 at y 103.
                int y = RowsTop + row * RowH;
                bool selected = row == _row;

                Blend(true);
                if (selected)
                    Palette.Fill(18, y - 1, PanelW - 18 * 2, RowH, SelectedRow);
                else if (row % 2 == 1)
                    Palette.Fill(18, y - 1, PanelW - 18 * 2, RowH, Stripe);
                Blend(false);

                if (row == _rows.Count)
                {
                    Fonts.Small("RESET THIS TAB TO DEFAULTS", LabelX, y, selected ? Palette.Amber : Palette.Grey, false);
                    continue;
                }

                var binding = _rows[row];
                Fonts.Small(binding.Label, LabelX, y, selected ? Palette.White : Palette.Grey, false);

                // Cells 0 to 3 match CellCenters; cells at or past SlotsPerKind are drawn with the
                // controller cap colours.
                for (int c = 0; c < 4; c++)
                {
                    bool gamepad = c >= Bindings.SlotsPerKind;
                    var input = Bindings.Get(binding, gamepad, c % Bindings.SlotsPerKind);
                    int center = CellCenters[c];
                    if (selected && c == _col)
                        Palette.Outline(center - CellW / 2, y - 1, CellW, RowH, Palette.Amber);
                    // Works out to y; the cap is drawn from the row's top edge.
                    int textY = y - 1 + 1;
                    // Listening prompt inside the selected cell only.
                    if (selected && c == _col && _listen > 0)
                    {
                        // _tick / 15 flips parity every 15 ticks, so the dots show for 15 ticks
                        // and hide for 15.
                        if ((_tick / 15) % 2 == 0)
                            Fonts.SmallFlat("...", center, y, Palette.Amber, true);
                    }
                    else if (input != null)
                        DrawCap(Bindings.NameOf(input.Value), center, textY, gamepad, true, CellW - 4);
                    else
                        Fonts.SmallFlat("-", center, y, Dim, true);
                }
            }

            // Footer: the help line, flashed status, or the listening prompt overrides it.
            int foot = 196;
            Palette.Fill(18, foot - 3, PanelW - 18 * 2, 1, Rule);
            // The prompt replaces the footer; the amber bar is 328 * _listen / 300 wide, e.g. 150
            // ticks left gives 164 pixels.
            if (_listen > 0)
            {
                // Controller slots on the General tab take any pad; other tabs name their own pad,
                // counted from 1.
                string prompt = (_col >= Bindings.SlotsPerKind
                    ? _tab == BindingTab.General ? "PRESS A BUTTON ON ANY CTRLR"
                      : "PRESS A BUTTON ON CTRLR " + (Bindings.PadFor(_tab) + 1)
                    : "PRESS A KEY") + " FOR " + _rows[_row].Label.ToUpperInvariant() + "   (ESC CANCELS)";
                // x 192 is the panel's centre, 10 + 364 / 2.
                Fonts.Small(prompt, 192, foot, Palette.Amber, true);
                // A bar over the rule shrinks as the wait runs out.
                Palette.Fill(18, foot - 3, (PanelW - 18 * 2) * _listen / ListenTicks, 1, Palette.Amber);
            }
            else if (_messageTicks > 0)
                Fonts.Small(_message, 192, foot, Palette.Amber, true);
            else
            {
                // Each hint is a key cap followed by its phrase.
                int fx = LabelX;
                // Each Hint returns the x where the next one starts.
                fx = Hint(fx, foot, "ENTER / A", "change");
                fx = Hint(fx, foot, "DEL / X", "clear");
                Hint(fx, foot, "ESC / B", "save and back");
            }
        }

        // Connection light and label for the controller(s) the current tab
        // uses. Display only.
        private void DrawPadStatus(int y)
        {
            // A negative pad means any controller, so the count of connected pads stands in for
            // one pad's state.
            int pad = Bindings.PadFor(_tab);
            string label;
            bool connected;
            if (pad < 0)
            {
                int n = Gamepad.ConnectedCount;
                connected = n > 0;
                label = n == 0 ? "NONE CONNECTED" : n + " CONNECTED";
            }
            else
            {
                connected = Gamepad.GetState(pad).Connected;
                label = connected ? "CONNECTED" : "NOT CONNECTED";
            }
            // Centres the label under the controller columns at x 311, shifted so the 4-pixel lamp
            // at x - 7 fits beside it.
            int x = (CellCenters[2] + CellCenters[3]) / 2 - (Fonts.SmallWidth(label) - 6) / 2;
            // Offsets the lamp to the middle of a line of small text.
            int lamp = Fonts.SmallHeight / 2 - 2;
            Palette.Fill(x - 7, y + lamp, 4, 4, Palette.Black);
            Palette.Fill(x - 6, y + lamp + 1, 2, 2, connected ? Palette.ChargeGood : Palette.Red);
            Fonts.Small(label, x, y, connected ? Palette.Grey : Dim, false);
        }

        private static int Hint(int x, int y, string cap, string text)
        {
            // The cap top is y, one pixel above the text baseline used for the phrase.
            int capW = DrawCap(cap, x, y - 1 + 1, false, false, 200);
            Fonts.Small(text, x + capW + 3, y, Palette.Grey, false);
            // Next x: cap, a 3-pixel gap, the phrase, then 12 pixels of spacing.
            return x + capW + 3 + Fonts.SmallWidth(text) + 12;
        }

        /// <summary>
        /// A key cap drawn in pixels: shadow, edge, face and a centred label.
        /// Returns its width.
        /// </summary>
        private static int DrawCap(string label, int x, int top, bool pad, bool centered = false, int maxWidth = 48)
        {
            // Width is the label plus 6 pixels of padding, capped at maxWidth; a longer label is
            // not clipped and may spill past the cap.
            int w = Math.Min(Fonts.SmallWidth(label) + 6, maxWidth);
            // With centered set, x is the cap's middle rather than its left edge.
            int left = centered ? x - w / 2 : x;
            // The shadow sits one pixel lower than the 10-pixel edge, so only its bottom row
            // shows; the face is inset by one pixel, leaving a 1-pixel border.
            Palette.Fill(left, top + 1, w, 10, KeyShadow);
            Palette.Fill(left, top, w, 10, pad ? PadEdge : KeyEdge);
            Palette.Fill(left + 1, top + 1, w - 2, 8, pad ? PadFill : KeyFill);
            // Centres the text vertically within the 10-pixel cap.
            int textY = top + (10 - Fonts.SmallHeight) / 2;
            Fonts.SmallFlat(label, left + w / 2, textY, Palette.White, true);
            return w;
        }

        private static void Blend(bool on) => SDL_SetRenderDrawBlendMode(LastLaunchGame.SdlRenderer, on ? SDL_BlendMode.SDL_BLENDMODE_BLEND : SDL_BlendMode.SDL_BLENDMODE_NONE);

        /// <summary>
        /// Colours taking four arguments carry alpha and only mix when drawn inside Blend(true).
        /// </summary>
        private static readonly SDL_Color PanelFill = SDLColors.FromRgb(14, 17, 26, 236);
        private static readonly SDL_Color PanelEdge = SDLColors.FromRgb(70, 78, 98);
        private static readonly SDL_Color Rule = SDLColors.FromRgb(46, 52, 68);
        private static readonly SDL_Color Stripe = SDLColors.FromRgb(255, 255, 255, 10);
        private static readonly SDL_Color SelectedRow = SDLColors.FromRgb(255, 196, 64, 34);
        private static readonly SDL_Color KeyFill = SDLColors.FromRgb(36, 40, 54);
        private static readonly SDL_Color KeyEdge = SDLColors.FromRgb(108, 116, 138);
        private static readonly SDL_Color KeyShadow = SDLColors.FromRgb(8, 9, 14);
        private static readonly SDL_Color PadFill = SDLColors.FromRgb(26, 40, 52);
        private static readonly SDL_Color PadEdge = SDLColors.FromRgb(80, 150, 180);
        private static readonly SDL_Color Dim = SDLColors.FromRgb(84, 92, 110);
    }
}
