/*
 * Shows the save slots and lets the player pick one, either to start a new run there or to
 * continue a saved run. The constructor reads every slot and its save time once. It preselects the
 * first empty slot for a new game, or the most recently saved filled slot for Continue. GameLogic
 * handles input each tick, and Start sets Progress.Current and raises the state change. The
 * _asking flag is shared between GameLogic and Render: while it is set, only confirm and back are
 * read, and an overwrite dialog is drawn over the slots.
 */
namespace LastLaunch;

using System.Globalization;
using ELVIRO;
using ELVIRO.Interfaces;
using SDL2;

/// <summary>The save-slot picker: New Game lets you choose where the run saves; Continue picks one of the runs.</summary>
public sealed class SlotState : BaseState
{
    private const int W = LastLaunchGame.PlayfieldWidth;
    private const int H = LastLaunchGame.PlayfieldHeight;
    private const int BoxW = 270;
    private const int BoxH = 44;
    private const int BoxStep = 49;
    private const int BoxTop = 44;

    private static readonly SDL.SDL_Color Plate = SDLColors.FromRgb(8, 10, 16, 200);

    private readonly bool _newGame;
    private int _selected;
    private bool _asking;
    private string _message = String.Empty;
    private int _messageTicks;
    private readonly Progress?[] _slots = new Progress?[SaveSlots.Count];
    private readonly DateTime[] _saved = new DateTime[SaveSlots.Count];

    public SlotState(object sender, object[] args) : base(sender, args)
    {
        // Any args other than a first argument equal to "Continue" mean New Game, including null
        // or empty args.
        this._newGame = args is null || args.Length == 0 || !"Continue".Equals(args[0]);

        // "Continue" opens on the slot that was saved last.
        DateTime newest = DateTime.MinValue;
        for (int i = 0; i < SaveSlots.Count; i++)
        {
            // SaveSlots.Read takes a 1-based slot number, while the arrays are 0-based.
            this._slots[i] = SaveSlots.Read(i + 1, out this._saved[i]);
            // The strict comparison means a tie keeps the earlier slot; if no slot holds a save,
            // _selected stays at 0.
            if (!this._newGame && this._slots[i] is not null && this._saved[i] > newest)
            {
                newest = this._saved[i];
                this._selected = i;
            }
        }

        // "New game" opens on the first empty slot.
        if (this._newGame)
        {
            int empty = Array.FindIndex(this._slots, s => s is null);
            // When every slot is full, it falls back to slot 1, where confirm will ask before
            // replacing that save.
            this._selected = empty >= 0 ? empty : 0;
        }
    }

    public override void Initialize()
    {
    }

    public override void Terminate()
    {
    }

    public override void GameLogic(object sender, SDL.SDL_Event e)
    {
        // The message countdown runs even while the overwrite dialog is up.
        if (this._messageTicks > 0)
        {
            this._messageTicks--;
        }

        if (this._asking)
        {
            if (MenuInput.Confirm)
            {
                this.Start();
            }
            else if (MenuInput.Back)
            {
                this._asking = false;
                Sfx.Play("menumove");
            }
            // Returning here stops the keys from moving the selection or leaving the screen behind
            // the dialog.
            return;
        }

        if (MenuInput.Back)
        {
            Sfx.Play("menuselect");
            this.RaiseStateEvent(this, new StateEventArgs(StateStatusCodes.ExitedNormally, Screen.Title, ["FromSlots"]));
            return;
        }
        if (MenuInput.Up || MenuInput.Down)
        {
            // Adding Count - 1 and taking the remainder steps back one slot without going
            // negative. With 3 slots, Up from index 0 gives (0 + 2) % 3 = 2. If both Up and Down
            // are down, Down wins.
            this._selected = (this._selected + (MenuInput.Down ? 1 : SaveSlots.Count - 1)) % SaveSlots.Count;
            Sfx.Play("menumove");
        }
        if (MenuInput.Confirm)
        {
            Progress? slot = this._slots[this._selected];
            if (!this._newGame && slot is null)
            {
                Sfx.Play("doordenied");
                this.Say($"SLOT {this._selected + 1} IS EMPTY");
            }
            else if (this._newGame && slot is not null)
            {
                // Overwriting an occupied slot waits for a second confirm, which is handled in the
                // _asking branch above.
                this._asking = true;
                Sfx.Play("menumove");
            }
            else
            {
                this.Start();
            }
        }
    }

    private void Say(string text)
    {
        this._message = text;
        // The message stays up for 120 ticks of GameLogic, then the key hint returns.
        this._messageTicks = 120;
    }

    private void Start()
    {
        Sfx.Play("menuselect");
        int slot = this._selected + 1;
        // Continue reuses the Progress already read from the slot; a new game builds a fresh run
        // tied to the 1-based slot number.
        Progress.Current = this._newGame ? Progress.NewRun(slot, LastLaunchGame.StartRoom) : this._slots[this._selected];
        this.RaiseStateEvent(this, new StateEventArgs(StateStatusCodes.ExitedNormally, this._newGame ? Screen.Intro : Screen.Play, [this._newGame ? "Intro" : "Play"]));
    }

    public override void Render(object sender)
    {
        TitleState.DrawBackground();
        Palette.Dim(170);

        Fonts.Medium(this._newGame ? "NEW GAME" : "CONTINUE", W / 2, 8, Palette.Amber, true);
        Fonts.Small(this._newGame ? "Choose a slot for the new run" : "Choose a saved run", W / 2, 26, Palette.Grey, true);

        int left = (W - BoxW) / 2;
        for (int i = 0; i < SaveSlots.Count; i++)
        {
            // Boxes are BoxStep apart, leaving 5 pixels between them; the slot at index 2 has its
            // top at 44 + 2 * 49 = 142.
            int y = BoxTop + i * BoxStep;
            bool selected = i == this._selected;
            Progress? p = this._slots[i];
            Palette.FillTranslucent(left, y, BoxW, BoxH, Plate);
            Palette.Outline(left - 1, y - 1, BoxW + 2, BoxH + 2, selected ? Palette.Amber : Palette.Grey);

            SDL.SDL_Color title = selected ? Palette.Amber : Palette.White;
            Fonts.Small($"SLOT {i + 1}", left + 6, y + 3, title);

            if (p is null)
            {
                Fonts.Small("EMPTY", left + BoxW / 2, y + BoxH / 2 - Fonts.SmallHeight / 2, Palette.Grey, true);
                continue;
            }

            // Saved 16 May 2026  18:42, in local time.
            string when = this._saved[i] != default ? this._saved[i].ToLocalTime().ToString("d MMM yyyy  HH:mm", CultureInfo.InvariantCulture).ToUpperInvariant() : String.Empty;
            // The save time is right-aligned 6 pixels inside the box; a default timestamp shows
            // nothing.
            Fonts.Small(when, left + BoxW - 6 - Fonts.SmallWidth(when), y + 3, Palette.Grey);

            // Where the run is, how long it has lasted, and the score to date.
            string where = (p.LevelName ?? p.Level ?? "?").ToUpperInvariant() + (p.Completed ? "  (COMPLETE)" : p.Checkpoint is not null ? "  - SAVE POINT" : String.Empty);
            string clock = $"TIME {GameTime.Clock(p.PlayTicks)}";
            int clockWidth = Fonts.SmallWidth(clock);
            Fonts.Small(clock, left + BoxW - 6 - clockWidth, y + 16, Palette.White);
            // The location is cut four characters at a time, with "..." added, until it fits left
            // of the clock with 18 pixels to spare. The length guard stops the loop on a short
            // string that still does not fit.
            while (where.Length > 4 && Fonts.SmallWidth(where) > BoxW - 18 - clockWidth)
            {
                where = where.Substring(0, where.Length - 4).TrimEnd() + "...";
            }
            Fonts.Small(where, left + 6, y + 16, Palette.White);

            Fonts.Small($"SCORE {p.Score.ToString("N0", CultureInfo.InvariantCulture)}", left + 6, y + 29, Palette.Amber);

            // Each girl's respawns so far, in her own colour.
            string wrenLives = $"WREN {p.WrenRespawns}";
            string hollisLives = $"HOLLIS {p.HollisRespawns}";
            int hollisX = left + BoxW - 6 - Fonts.SmallWidth(hollisLives);
            // The layout runs right to left: HOLLIS is right-aligned, WREN sits 10 pixels before
            // it, and the label 8 pixels before that.
            int wrenX = hollisX - 10 - Fonts.SmallWidth(wrenLives);
            Fonts.Small("RESPAWNS", wrenX - 8 - Fonts.SmallWidth("RESPAWNS"), y + 29, Palette.Grey);
            Fonts.Small(wrenLives, wrenX, y + 29, Palette.Wren);
            Fonts.Small(hollisLives, hollisX, y + 29, Palette.Hollis);
        }

        // The hint line sits 4 pixels below where a box after the last one would start.
        int hintY = BoxTop + SaveSlots.Count * BoxStep + 4;
        if (this._messageTicks > 0)
        {
            Fonts.Small(this._message, W / 2, hintY, Palette.Red, true);
        }
        else
        {
            Fonts.Small(this._newGame ? "ENTER: START HERE    ESC: BACK" : "ENTER: CONTINUE    ESC: BACK", W / 2, hintY, Palette.Grey, true);
        }

        // The dialog is drawn last, so it dims and covers the slots and hint beneath it.
        if (this._asking)
        {
            Palette.Dim(140);
            int bx = (W - 240) / 2;
            int by = (H - BoxH) / 2;
            Palette.FillTranslucent(bx, by, 240, BoxH, Plate);
            Palette.Outline(bx - 1, by - 1, 242, BoxH + 2, Palette.Amber);
            Fonts.Small($"REPLACE THE SAVE IN SLOT {this._selected + 1}?", W / 2, by + 7, Palette.White, true);
            Fonts.Small("ENTER: YES    ESC: NO", W / 2, by + 25, Palette.Grey, true);
        }
    }
}
