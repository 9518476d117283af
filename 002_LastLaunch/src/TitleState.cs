/*
 * Runs the title screen as a state: the constructor picks the starting cursor and whether to skip
 * the fade, GameLogic counts ticks and turns menu input into a state event through Open, and
 * Render draws the backdrop, a dimming overlay while fading in, then the menu and version plate.
 * The title image is loaded lazily once and cached in static fields shared by every instance.
 * DrawBackground is public and static, so it can be drawn without a TitleState.
 */
using System;
using ELVIRO;
using ELVIRO.Interfaces;
using SDL2;

namespace LastLaunch
{
    /// <summary>
    /// The title screen. The bridge overview fades in, then a four-item menu appears: Continue (greyed, and
    /// unselectable, with no save on disk), New game, Controls and Quit. The version shows in the bottom-left corner.
    /// </summary>
    public sealed class TitleState : BaseState
    {
        /// <summary>
        /// Rows start at MenuY and step by MenuStep, so the four items sit at y 140, 155, 170 and
        /// 185.
        /// </summary>
        const int W = LastLaunchGame.PlayfieldWidth, H = LastLaunchGame.PlayfieldHeight, FadeInTicks = 50, MenuY = 140, MenuStep = 15;
        static readonly SDL.SDL_Color Plate = SDLColors.FromRgb(8, 10, 16, 170);
        static readonly SDL.SDL_Color Disabled = SDLColors.FromRgb(78, 82, 94);
        static readonly string[] Items = { "CONTINUE", "NEW GAME", "CONTROLS", "QUIT" };
        const int ContinueItem = 0, NewGameItem = 1, ControlsItem = 2, QuitItem = 3;

        private static nint _art;
        private static SDL.SDL_Rect _artSource;
        /// <summary>
        /// Separates "not yet tried" from "tried and missing", since _art stays zero in both cases
        /// and a missing image would otherwise be reloaded every frame.
        /// </summary>
        private static bool _artTried;

        private int _tick, _selected;
        private readonly bool _anySave;

        public TitleState(object sender, object[] args) : base(sender, args)
        {
            Music.PlayTheme(Music.TitleLevel);
            _anySave = SaveSlots.Any();
            // With no save the cursor starts on New game instead of the greyed Continue.
            _selected = _anySave ? ContinueItem : NewGameItem;
            var back = args is { Length: > 0 } ? args[0] as string : null;
            // Returning from the controls or slot screen sets _tick to FadeInTicks, skipping both
            // the fade and the input delay; only the controls screen puts the cursor back on its
            // own item.
            if (back is "FromControls" or "FromSlots")
            {
                _tick = FadeInTicks;
                if (back == "FromControls") _selected = ControlsItem;
            }
        }

        public override void Initialize() { }
        public override void Terminate() { }

        public override void GameLogic(object sender, SDL.SDL_Event e)
        {
            _tick++;
            if (_tick < 25) return;                               //no input over the first half of the fade-in
            if (MenuInput.Up || MenuInput.Down)
            {
                // Adding Items.Length - 1 steps back one without going negative: Up from 0 gives
                // (0 + 3) % 4 = 3, wrapping to Quit, and Down from 3 gives 0. If both are held,
                // Down wins.
                _selected = (_selected + (MenuInput.Down ? 1 : Items.Length - 1)) % Items.Length;
                Sfx.Play("menumove");
            }
            // Help and Back return before Confirm is read, so they take precedence over a Confirm
            // in the same tick.
            if (Controls.Help) { Open(ControlsItem); return; }       //Help opens the controls screen
            if (Controls.Back) { Open(QuitItem); return; }            //Back on the title: quit
            if (MenuInput.Confirm) Open(_selected);
        }

        private void Open(int item)
        {
            // Continue is refused here rather than skipped during navigation, so the cursor can
            // still rest on it.
            if (item == ContinueItem && !_anySave) { Sfx.Play("doordenied"); return; }
            Sfx.Play("menuselect");
            switch (item)
            {
                case ContinueItem:
                    RaiseStateEvent(this, new StateEventArgs(StateStatusCodes.ExitedNormally, Screen.Slots, "Continue"));
                    break;
                case NewGameItem:
                    RaiseStateEvent(this, new StateEventArgs(StateStatusCodes.ExitedNormally, Screen.Slots, "New"));
                    break;
                case ControlsItem:
                    RaiseStateEvent(this, new StateEventArgs(StateStatusCodes.ExitedNormally, Screen.Controls, "Controls"));
                    break;
                default:
                    // Quit and any other index land here and exit with Quit status.
                    RaiseStateEvent(this, new StateEventArgs(StateStatusCodes.Quit, Screen.Title, "Title"));
                    break;
            }
        }

        /// <summary>The bridge overview with no UI over it - the slot menu's backdrop, so the dead ship keeps showing behind both screens.</summary>
        public static void DrawBackground()
        {
            var art = Art();
            if (art != IntPtr.Zero)
            {
                var target = new SDL.SDL_Rect { x = 0, y = 0, w = W, h = H };
                SDL.SDL_RenderCopy(LastLaunchGame.SdlRenderer, art, ref _artSource, ref target);
            }
            else
            {
                Palette.Fill(0, 0, W, H, Palette.VaultBack);
                Fonts.Big("LAST LAUNCH", W / 2, 50, Palette.Amber, centered: true);
            }
        }

        public override void Render(object sender)
        {
            DrawBackground();
            if (_tick < FadeInTicks)
            {
                // The dim falls linearly from 255 at tick 0 to 0 at FadeInTicks; at tick 25 it is
                // 255 * 25 / 50 = 127. The return keeps the menu and version hidden until the fade
                // ends.
                Palette.Dim((byte)(255 * (FadeInTicks - _tick) / FadeInTicks));
                return;
            }

            DrawVersion();
            // The plate starts 5 px above the first row and is 4 * 15 + 6 = 66 px tall.
            Palette.FillTranslucent(W / 2 - 62, MenuY - 5, 124, Items.Length * MenuStep + 6, Plate);
            for (int i = 0; i < Items.Length; i++)
            {
                int y = MenuY + i * MenuStep;
                bool sel = i == _selected;
                bool disabled = i == ContinueItem && !_anySave;
                Fonts.Small(Items[i], W / 2, y, disabled ? Disabled : sel ? Palette.Amber : Palette.Grey, centered: true);
                if (sel)
                {
                    // blink flips between 0 and 1 every 12 ticks, nudging both arrow pairs one
                    // pixel outward; each arrow is a 3x5 block with a 1x3 tip on its inner side.
                    int half = Fonts.SmallWidth(Items[i]) / 2, blink = _tick / 12 % 2;
                    Palette.Fill(W / 2 - half - 10 - blink, y + 2, 3, 5, Palette.Amber);
                    Palette.Fill(W / 2 - half - 7 - blink, y + 3, 1, 3, Palette.Amber);
                    Palette.Fill(W / 2 + half + 7 + blink, y + 2, 3, 5, Palette.Amber);
                    Palette.Fill(W / 2 + half + 6 + blink, y + 3, 1, 3, Palette.Amber);
                }
            }
        }

        private static void DrawVersion()
        {
            string text = GameVersion.Display;
            string test = GameVersion.IsTestBuild ? "FOR TESTING ONLY" : null;   //a test build says so under the number
            int rowH = Fonts.SmallHeight + 2, lines = test != null ? 2 : 1;
            int maxW = Math.Max(Fonts.SmallWidth(text), test != null ? Fonts.SmallWidth(test) : 0);
            const int margin = 5;
            // Puts the bottom of the last row 4 px above the playfield's lower edge, so a test
            // build grows the plate upward.
            int top = H - 4 - lines * rowH;
            Palette.FillTranslucent(margin - 3, top - 2, maxW + 6, lines * rowH + 2, Plate);
            Fonts.Small(text, margin, top, Palette.Amber, false);
            if (test != null) Fonts.Small(test, margin, top + rowH, Palette.Grey, false);
        }

        /// <summary>Loads the title image once; zero when it is missing.</summary>
        private static nint Art()
        {
            if (!_artTried)
            {
                _artTried = true;
                _art = Paintings.Load("images/title.png", out _artSource, "Title art");
            }
            return _art;
        }
    }
}
