namespace LastLaunch;

using ELVIRO;
using SDL2;

/// <summary>
/// A storybeat's line, on screen while the game goes on. It types itself in,
/// holds for as long as reading it takes (more letters, more time), then fades
/// away on its own; a line with a speaker names her first, in her colour.
/// It keeps clear of the bodies, gliding to a place above or below them.
/// </summary>
public sealed class StoryPanel
{
    /// <summary>How many letters a tick brings up.</summary>
    public const float TypeSpeed = 0.75f;

    /// <summary>How long is given to read, per letter of the line.</summary>
    public const float ReadTicksPerLetter = 4f;

    /// <summary>The least it holds for, however short the line.</summary>
    public const int MinReadTicks = 150;

    /// <summary>How long the text takes to fade out at the end of its hold.</summary>
    private const int FadeTicks = 20;

    // Sizing and placing
    private static readonly SDL.SDL_Color Plate = SDLColors.FromRgb(8, 10, 16, 200);
    private const int PanelW = 320;
    private const int Margin = 6;

    /// <summary>
    /// The highest it will go.
    /// </summary>
    public const int MinTop = 16;

    /// <summary>How far from the bottom of the screen it keeps.</summary>
    public const int BottomClear = 30;

    /// <summary>The space it keeps off a body, above it or below.</summary>
    public const int Gap = 14;

    /// <summary>How much of the way to its wanted place it moves a tick - slow enough to read as a glide, not a snap.</summary>
    private const float GlidePerTick = 0.12f;

    /// <summary>And no faster than that, whatever the gap is.</summary>
    private const float MaxGlide = 3f;

    private StoryEntry? _entry;
    private System.Collections.Generic.List<string> _lines;
    private int _letters;
    private float _shown;
    private int _readLeft;
    private int _height;

    // Where it sits - where it has got to, which glides.
    private float _top;
    private bool _placed;

    // Paused, while the hold on it runs - if the switch said so.
    private bool _pauses;

    /// <summary>Whether there is a line up.</summary>
    public bool Showing => this._entry is not null;

    /// <summary>Whether a pausing line is up and still holding.</summary>
    public bool Pauses => this._entry is not null && this._pauses && this._readLeft > FadeTicks;

    /// <summary>Where the top of the panel is now.</summary>
    public int Top => (int)Math.Round(this._top);

    /// <summary>The bottom edge of it.</summary>
    public int Bottom => this.Top + this._height;

    public void Show(StoryEntry entry, bool pause)
    {
        this._entry = entry;
        this._pauses = pause;
        this._lines = Wrap(entry.Text, PanelW - Margin - Margin);
        this._letters = 0;
        foreach (string line in this._lines)
        {
            this._letters += line.Length;
        }

        this._shown = 0;
        // Letters are counted after wrapping, so spaces lost at a break cost nothing. 30 letters
        // gives 120, raised to 150; 100 letters gives 400.
        this._readLeft = Math.Max(MinReadTicks, (int)(this._letters * ReadTicksPerLetter));

        // A speaker name above the text costs about one more line's height.
        int step = Fonts.SmallHeight + 1;
        int speakerRow = entry.Speaker is not null ? step + 1 : 0;
        // The one-pixel gap under the last line is taken off. The speaker row is one line plus a
        // pixel.
        this._height = 12 + speakerRow + this._lines.Count * step - 1;

        // A fresh line has no say in where it last sat - it starts where it wants to be.
        this._placed = false;
    }

    /// <summary>
    /// Picks a place that clears the bodies - above them if there is room
    /// there, below otherwise, the top if neither fits - and glides toward it
    /// rather than jumping.
    /// </summary>
    public void Follow(System.Drawing.Rectangle keepClear, int screenHeight)
    {
        if (this._entry is null)
        {
            return;
        }

        // The floor is never above MinTop's limit, so the clamp below keeps min no greater than
        // max even on a screen too short for the panel. Math.Clamp throws otherwise.
        int floor = Math.Max(MinTop, screenHeight - BottomClear - this._height);
        int above = keepClear.Top - Gap - this._height;
        int below = keepClear.Bottom + Gap;

        int wanted;
        if (above >= MinTop)
        {
            wanted = above;
        }
        else if (below <= floor)
        {
            wanted = below;
        }
        else
        {
            wanted = MinTop; // no room for it clear of them - take the top
        }

        // A place above can still lie below the floor when the bodies are low on screen; this
        // pulls it back up.
        wanted = Math.Clamp(wanted, MinTop, floor);

        if (!this._placed)
        {
            // The first Follow after Show snaps, so a new line does not glide in from the old
            // one's place.
            this._top = wanted;
            this._placed = true;
            return;
        }

        // Each tick closes 12% of the gap, capped at 3 pixels: 100 away moves 3, 10 away moves
        // 1.2. _top is a float, so the small steps add up.
        this._top += Math.Clamp((wanted - this._top) * GlidePerTick, -MaxGlide, MaxGlide);
    }

    /// <summary>One game tick of it - typing, then reading, then fading; <paramref name="skip"/> is the confirm being pressed.</summary>
    public void Update(bool skip)
    {
        if (this._entry is null)
        {
            return;
        }

        if (this._shown < this._letters)
        {
            // Confirm brings the whole line up at once.
            this._shown = skip ? this._letters : Math.Min(this._letters, this._shown + TypeSpeed);
            // Returning here means the hold does not start until the last letter is up. At 0.75 a
            // tick, 60 letters take 80 ticks.
            return;
        }

        // Confirm cuts the hold short; a pausing line waits for it.
        if (skip)
        {
            this._readLeft = Math.Min(this._readLeft, FadeTicks);
        }
        else if (this._pauses && this._readLeft > FadeTicks)
        {
            // A pausing line's hold never counts down. It starts at 150 or more and stays above
            // FadeTicks until confirm drops it to the fade, so the line waits as long as the
            // player does.
            return;
        }

        if (--this._readLeft <= 0)
        {
            this._entry = null;
        }
    }

    public void Draw(int width)
    {
        if (this._entry is null)
        {
            return;
        }

        // Holds at full brightness while it is still typing in.
        byte alpha = (byte)(255 * Math.Min(1, this._readLeft / (float)FadeTicks));
        if (this._shown < this._letters)
        {
            alpha = 255;
        }

        int step = Fonts.SmallHeight + 1;
        int speakerRow = this._entry.Speaker is not null ? step + 1 : 0;
        int height = this._height;
        int top = this.Top;
        int left = (width - PanelW) / 2;

        SDL.SDL_Color plate = SDLColors.FromRgb(Plate.r, Plate.g, Plate.b, (byte)(Plate.a * alpha / 255));
        Palette.FillTranslucent(left, top, PanelW, height, plate);
        // Below 85 means the last 6 ticks (7 left gives 89); only the plate is drawn then.
        if (alpha < 85)
        {
            return; // too faint for an outline - and the text with it would be next to nothing
        }

        Palette.OutlineTranslucent(left - 1, top - 1, PanelW + 2, height + 2, SDLColors.FromRgb(Palette.Grey.r, Palette.Grey.g, Palette.Grey.b, alpha));

        int y = top + 6;
        if (this._entry.Speaker is not null)
        {
            Fonts.Small(this._entry.Speaker, left + Margin, y, SpeakerColour(this._entry.Speaker));
            y += speakerRow;
        }

        int room = (int)this._shown;
        foreach (string line in this._lines)
        {
            if (room <= 0)
            {
                break;
            }

            // A partial slice is only ever the line being typed; the letters past it wait for the
            // lines below.
            Fonts.Small(room >= line.Length ? line : line[..room], left + Margin, y, Palette.White);
            room -= line.Length;
            y += step;
        }

        // A blinking return arrow in the corner once the line is all up.
        if (this._shown >= this._letters && System.Environment.TickCount64 / 400 % 2 == 0)
        {
            DrawReturnArrow(left + PanelW - Margin - ReturnArrow[0].Length, top + height - Margin - ReturnArrow.Length + 1, SDLColors.FromRgb(Palette.White.r, Palette.White.g, Palette.White.b, alpha));
        }
    }

    /// <summary>
    /// The return arrow that tells the player the line is all up: a corner
    /// arrow, an ink shadow under a body of its own colour.
    /// </summary>
    internal static readonly string[] ReturnArrow =
    [
        "........##",
        "........##",
        "...#....##",
        "..##....##",
        ".#########",
        "##########",
        ".##.......",
        "..#.......",
    ];

    internal static void DrawReturnArrow(int x, int y, SDL.SDL_Color colour)
    {
        // All the shadows go down before any body pixel. Otherwise a later pixel's 3 by 3 shadow
        // would cover its neighbour's body.
        for (int pass = 0; pass < 2; pass++)
        {
            for (int row = 0; row < ReturnArrow.Length; row++)
            {
                for (int col = 0; col < ReturnArrow[row].Length; col++)
                {
                    if (ReturnArrow[row][col] != '#')
                    {
                        continue;
                    }

                    if (pass == 0)
                    {
                        Palette.FillTranslucent(x + col - 1, y + row - 1, 3, 3,
                            SDLColors.FromRgb(Palette.Ink.r, Palette.Ink.g, Palette.Ink.b, colour.a));
                    }
                    else
                    {
                        Palette.FillTranslucent(x + col, y + row, 1, 1, colour);
                    }
                }
            }
        }
    }

    /// <summary>The colour a named speaker's line is drawn in.</summary>
    private static SDL.SDL_Color SpeakerColour(string speaker)
    {
        string name = speaker.ToUpperInvariant();
        // StartsWith lets "HOL-15" match. Any other named speaker is amber.
        if (name.StartsWith("WREN"))
        {
            return Palette.Wren;
        }

        if (name.StartsWith("HOL"))
        {
            return Palette.Hollis;
        }

        return Palette.Amber;
    }

    /// <summary>Breaks text at spaces into lines that fit the panel.</summary>
    private static System.Collections.Generic.List<string> Wrap(string text, int maxWidth)
    {
        var lines = new System.Collections.Generic.List<string>();
        // Carriage returns are dropped, so CRLF text splits the same way. A null text, or an empty
        // paragraph, still gives one empty line.
        foreach (string paragraph in (text ?? string.Empty).Replace("\r", string.Empty).Split('\n'))
        {
            string current = string.Empty;
            foreach (string word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = current.Length == 0 ? word : $"{current} {word}";
                // A word wider than the panel goes on a line of its own, unbroken, since a break
                // needs something already on the line.
                if (current.Length > 0 && Fonts.SmallWidth(candidate) > maxWidth)
                {
                    lines.Add(current);
                    current = word;
                }
                else
                {
                    current = candidate;
                }
            }

            lines.Add(current);
        }

        return lines;
    }
}
