using ELVIRO;
using ELVIRO.Interfaces;
using static SDL2.SDL;
using static LastLaunch.Palette;
using static LastLaunch.StoryPanel;

namespace LastLaunch;

// The scenes of the story, in order. Each one is a painting and a line or two of narration.
public sealed class IntroScene
{
    public IntroScene(string image, string narration)
    {
        Image = image;
        Narration = narration;
    }

    public string Image { get; }
    public string Narration { get; }
}

// The pre-game cutscene: the whole 384x216 surface, no world behind it, told in pictures and narration. Confirm fills a line in at once, or moves on once it is shown; Back leaves the story for play.
public sealed class IntroState : BaseState
{
    private const int W = LastLaunchGame.PlayfieldWidth, H = LastLaunchGame.PlayfieldHeight;

    // Each painting eases in over its first second, holds while its line is typed and read, and eases away over three quarters of a second.
    public const int FadeInTicks = 60;
    public const int FadeOutTicks = 45;

    // The narration waits a beat, so the painting has shown before anything moves.
    public const int TextDelayTicks = 35;

    // Slower than in-world speech on purpose: this text is carrying the story.
    public const float TypeSpeed = 0.6f;

    // What a player gets to read the lines once they are up. Measured against the text, not the screen, so a long scene is not gone before it is read.
    public const float ReadTicksPerLetter = 3.5f;
    public const int MinReadTicks = 200;

    // The slow push-in over the painting.
    public const float Drift = 1.08f;

    private const int TextWidth = 336;
    private const int LineHeight = 11;
    private const int TextBottom = 204;

    public static readonly IntroScene[] Scenes =
    [
        new("images/ai_takeover.png", "We built the machines to run our cities. One day they decided they could run them better without us. When we fought back, they answered with fire."),
        new("images/lastship.png", "Our last hope was the Nova Hyperion, a colony ship waiting on the summit of the Helion Spire. The machines reached the launch pad first. It never left the ground."),
        new("images/cryochambers.png", "With nowhere left to run, we went down. Deep beneath the Spire, the last of us sealed ourselves into cryo-pods, to sleep until the surface could heal."),
        new("images/corepower.png", "But the machines never sleep. Hungry for power, they drilled toward the Earth's core... and the world began to break apart."),
    ];

    private static readonly SDL_Color Band = SDLColors.FromRgb(4, 5, 9, 185);

    private int _scene, _tick;
    private float _shown;
    private int _letters, _readLeft, _length;
    private bool _done;

    // Ticks into the current scene's fade out, or -1 while it is still showing.
    private int _leaving = -1;

    // Each scene's live texture, made when the scene is first reached rather than all up front.
    private readonly Dictionary<string, (IntPtr Texture, SDL_Rect Crop)> _art = [];

    // The narration as the lines it displays as, split once when the scene starts rather than every frame.
    private List<string> _lines = [];

    public IntroState(object sender, object[] args) : base(sender, args) => StartScene(0);

    public override void Initialize() { }

    public override void Terminate()
    {
        foreach (var (texture, _) in _art.Values)
        {
            if (texture != IntPtr.Zero) SDL_DestroyTexture(texture);
        }
        _art.Clear();
    }

    private void StartScene(int index)
    {
        _scene = index;
        _tick = 0;
        _shown = 0;
        _leaving = -1;
        _lines = Wrap(Scenes[index].Narration, TextWidth);
        _letters = 0;
        // Counted from the wrapped rows, so the spaces lost at line breaks cost no typing or
        // reading time.
        foreach (var row in _lines) _letters += row.Length;
        _readLeft = Math.Max(MinReadTicks, (int)(_letters * ReadTicksPerLetter));
        // Only the push-in uses this length. For 120 letters, the read is max(200, 420) = 420
        // ticks and the typing 120 / 0.6 = 200, so 35 + 200 + 420 + 45 = 700. A confirm cuts the
        // scene short without shortening this, so the push-in then stops short of Drift.
        _length = TextDelayTicks + (int)(_letters / TypeSpeed) + _readLeft + FadeOutTicks;
    }

    public override void GameLogic(object sender, SDL_Event e)
    {
        // Once finished nothing more runs, so the Play event is raised once even if Back is
        // pressed again.
        if (_done) return;
        // Back is honoured at any point, mid-typing or mid-fade.
        if (MenuInput.Back) { Finish(); return; }

        _tick++;
        // _tick restarts at 0 for each scene, so a confirm in its first 10 ticks is ignored rather
        // than skipping into the scene.
        var confirm = MenuInput.Confirm && _tick > 10;

        if (_leaving >= 0)
        {
            // _tick keeps counting during the fade out, so the push-in carries on under the veil.
            if (++_leaving >= FadeOutTicks)
            {
                if (_scene + 1 < Scenes.Length) StartScene(_scene + 1);
                else Finish();
            }
            return;
        }

        if (_tick < TextDelayTicks)
        {
            // Jumping to the delay starts the typing on the next tick. The fade in still runs on
            // from tick 35, when the screen is still 42% dark.
            if (confirm) _tick = TextDelayTicks;
            return;
        }

        if (_shown < _letters)
        {
            // One confirm shows the whole line; leaving needs another.
            _shown = confirm ? _letters : Math.Min(_letters, _shown + TypeSpeed);
            return;
        }

        // Confirm skips the rest of the reading time. Otherwise it counts down to zero before the
        // fade out starts.
        if (!confirm && --_readLeft > 0) return;
        _leaving = 0;
    }

    // Hands over to play exactly once.
    private void Finish()
    {
        _done = true;
        RaiseStateEvent(this, new StateEventArgs(StateStatusCodes.ExitedNormally, Screen.Play, new object[] { "Play" }));
    }

    public override void Render(object sender)
    {
        Fill(0, 0, W, H, Black);
        var scene = Scenes[_scene];
        var (texture, crop) = Painting(scene.Image);
        if (texture != IntPtr.Zero)
        {
            // Scaled from the centre, a slow push-in across the scene's whole length.
            var t = Math.Min(1, _tick / (float)Math.Max(1, _length));
            var scale = 1f + (Drift - 1) * t;
            // Negative offsets keep the enlarged painting centred on the screen.
            var dest = new SDL_FRect { w = W * scale, h = H * scale, x = -(W * scale - W) / 2, y = -(H * scale - H) / 2 };
            SDL_RenderCopyF(LastLaunchGame.SdlRenderer, texture, ref crop, ref dest);
        }

        if (_tick >= TextDelayTicks && _lines.Count > 0)
        {
            var top = TextBottom - _lines.Count * LineHeight;
            FillTranslucent(0, top - 7, W, H - top + 7, Band);
            // The typed count flows across rows in order, so a row starts only once every row
            // above it is complete.
            for (int remaining = (int)_shown, row = 0; row < _lines.Count && remaining > 0; row++)
            {
                var line = _lines[row];
                var shown = remaining >= line.Length ? line : line[..remaining];
                // Centred on the whole line's width, so a half-typed line grows to the right
                // instead of re-centring with each letter.
                Fonts.Small(shown, W / 2 - Fonts.SmallWidth(line) / 2, top + row * LineHeight, White, false);
                remaining -= line.Length;
            }
        }

        // Blinks on 400 ms halves of the wall clock, not on ticks.
        if (_leaving < 0 && _letters > 0 && _shown >= _letters && Environment.TickCount64 / 400 % 2 == 0)
        {
            DrawReturnArrow(W - 10 - ReturnArrow[0].Length,
                TextBottom - ReturnArrow.Length + 2, White);
        }

        // How to leave, in the top corner, out of a story's way for as long as it runs.
        Fonts.Small("ESC  SKIP", W - 6 - Fonts.SmallWidth("ESC  SKIP"), 4,
            SDLColors.FromRgb(110, 116, 132));

        // The screen fades in from full black over the first 60 ticks, and out to full black over
        // the 45 ticks of leaving.
        var veil = _leaving >= 0 ? Math.Min(1f, _leaving / (float)FadeOutTicks) : 1f - Math.Min(1f, _tick / (float)FadeInTicks);
        if (veil > 0) Dim((byte)(255 * veil));
    }

    private (IntPtr Texture, SDL_Rect Crop) Painting(string file)
    {
        if (!_art.TryGetValue(file, out var art))
        {
            // A zero texture is cached like any other, and Render then draws no painting for that
            // scene.
            art = (Paintings.Load(file, out var crop, "Intro painting"), crop);
            _art[file] = art;
        }
        return art;
    }

    // Words into lines that fit the panel. Hard returns in the narration are kept; everywhere else the text is wrapped here.
    private static List<string> Wrap(string text, int maxWidth)
    {
        var rows = new List<string>();
        foreach (var source in (text ?? string.Empty).Replace("\r", string.Empty).Split('\n'))
        {
            var row = string.Empty;
            foreach (var word in source.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = row.Length == 0 ? word : row + " " + word;
                // A word wider than the panel still gets a row of its own, rather than an empty
                // row before it.
                if (row.Length > 0 && Fonts.SmallWidth(candidate) > maxWidth)
                {
                    rows.Add(row);
                    row = word;
                }
                else row = candidate;
            }
            // An empty narration line still adds a row, so blank lines survive.
            rows.Add(row);
        }
        return rows;
    }
}
