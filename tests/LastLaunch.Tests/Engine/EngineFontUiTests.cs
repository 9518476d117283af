using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using ELVIRO;
using ELVIRO.UI;
using SDL2;
using Xunit;

namespace LastLaunch.Tests.Engine;

/// <summary>B9 fonts and B10 widgets, driven by SDL events through GameBase.PumpInput.</summary>
public class EngineFontUiTests
{
    private static readonly SDL.SDL_Color Red = new() { r = 255, a = 255 };

    [Fact]
    public void FontFinderFindsAFontAndTtfFontDrawsTextInsideItsMeasuredBox()
    {
        // Null when none of the names is found. The second call falls through to the next name.
        Assert.Null(FontFinder.Find("no-such-font.ttf"));
        string path = FontFinder.Find("no-such-font.ttf", "DejaVuSans.ttf")!;
        Assert.True(File.Exists(path));
        EnginePixels.Open(64, 32);
        try
        {
            using var font = new TtfFont(Renderer.Instance.SDLRenderer, File.ReadAllBytes(path), 14);
            var (w, h) = font.GetTextSize("W");
            // Loose bounds, since glyph height differs between fonts.
            Assert.InRange(h, 10, 24);
            Assert.True(font.GetTextSize("WWW").width > 2 * w);

            Renderer.Instance.ClearScreen(0, 0, 0, 255);
            font.DrawText("W", 4, 4, Red);
            int[] px = EnginePixels.Read(64, 32);
            int inside = 0, outside = 0;
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 64; x++)
                    if (EnginePixels.At(px, 64, x, y).r > 100)
                    {
                        // Every lit pixel must lie in the box GetTextSize reported, placed at (4,
                        // 4). None may spill over.
                        if (x >= 4 && x < 4 + w && y >= 4 && y < 4 + h) inside++; else outside++;
                    }
            Assert.True(inside > 10);
            Assert.Equal(0, outside);
        }
        finally { Renderer.Instance.Shutdown(); }
    }

    private sealed class BareGame : GameBase
    {
        public override bool Initialize() => true;
    }

    /// <summary>
    /// SDL_PushEvent returns 1 when the event was queued.
    /// </summary>
    private static void Push(SDL.SDL_Event e) => Assert.Equal(1, SDL.SDL_PushEvent(ref e));

    private static void Click(GameBase game, UiManager ui, int x, int y, bool hold = false)
    {
        // Motion comes first so the pointer is over the widget when the button goes down.
        var e = new SDL.SDL_Event { type = SDL.SDL_EventType.SDL_MOUSEMOTION };
        e.motion.x = x; e.motion.y = y;
        Push(e);
        // With hold the button is left down, as in a drag.
        foreach (var type in hold ? new[] { SDL.SDL_EventType.SDL_MOUSEBUTTONDOWN } : new[] { SDL.SDL_EventType.SDL_MOUSEBUTTONDOWN, SDL.SDL_EventType.SDL_MOUSEBUTTONUP })
        {
            e = new SDL.SDL_Event { type = type };
            e.button.button = (byte)SDL.SDL_BUTTON_LEFT; e.button.x = x; e.button.y = y;
            Push(e);
        }
        // Queued events reach the widgets only through PumpInput and then Update.
        game.PumpInput();
        ui.Update();
    }

    private static void PushKey(SDL.SDL_Scancode key)
    {
        var e = new SDL.SDL_Event { type = SDL.SDL_EventType.SDL_KEYDOWN };
        e.key.keysym.scancode = key;
        Push(e);
    }

    private static void Type(GameBase game, UiManager ui, string text)
    {
        // SDL_TEXTINPUT: type, timestamp, window id, then the UTF-8 text.
        var bytes = new byte[Marshal.SizeOf<SDL.SDL_Event>()];
        BitConverter.GetBytes((uint)SDL.SDL_EventType.SDL_TEXTINPUT).CopyTo(bytes, 0);
        // The array is the full event size and starts zeroed, so the text is followed by a zero
        // byte.
        Encoding.UTF8.GetBytes(text).CopyTo(bytes, 12);
        // Pinned so the address handed to PtrToStructure cannot move.
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try { Push(Marshal.PtrToStructure<SDL.SDL_Event>(handle.AddrOfPinnedObject())); }
        finally { handle.Free(); }
        game.PumpInput();
        ui.Update();
    }

    [Fact]
    public void WidgetsAnswerClicksAndTypingAndADialogAnswersEnter()
    {
        EnginePixels.Open(320, 200);
        var game = new BareGame();
        try
        {
            // The widgets measure their text with the theme's fonts, so these load first.
            Assert.True(UiTheme.Current.LoadFonts(Renderer.Instance.SDLRenderer));
            var ui = new UiManager();
            int saved = 0, pressed = 0;
            var bar = ui.Root.Add(new Toolbar { Bounds = new Rectangle(0, 0, 320, 30) });
            bar.AddButton("Save", "Saves", () => saved++);
            var panel = ui.Root.Add(new Panel { Title = "Form", Bounds = new Rectangle(0, 30, 320, 150) });
            panel.Add(new Button("Go", () => pressed++) { Bounds = new Rectangle(10, 30, 60, 26) });
            var check = panel.Add(new CheckBox { Text = "On", Bounds = new Rectangle(10, 60, 100, 20) });
            var box = panel.Add(new TextBox { Bounds = new Rectangle(10, 90, 100, 26) });
            var number = panel.Add(new NumberBox { Bounds = new Rectangle(130, 10, 120, 26) });
            var list = panel.Add(new ListBox { Bounds = new Rectangle(130, 50, 120, 72) });
            list.Items.AddRange(new[] { "a", "b", "c" });
            var label = panel.Add(new Label { TextProvider = () => "n=" + number.IntValue, Bounds = new Rectangle(10, 124, 100, 20) });
            var status = ui.Root.Add(new StatusBar { Bounds = new Rectangle(0, 180, 320, 20) });
            status.Say("ready");
            game.PumpInput();
            ui.Update();   // lays the number box out

            Click(game, ui, 20, 15);     // toolbar's Save
            // Panel children are placed from the panel's top at 30, so Go at 30 spans y 60 to 86
            // on screen.
            Click(game, ui, 40, 73);     // Go
            Click(game, ui, 15, 100);    // the check box
            Click(game, ui, 237, 53);    // the number box's "+"
            // The list starts at screen y 80, so 116 is 36 px into it, the second of three rows in
            // 72.
            Click(game, ui, 180, 116);   // the list's second row
            Click(game, ui, 50, 133);    // the text box, then type
            Type(game, ui, "hi!");
            // Backspace takes off the "!".
            PushKey(SDL.SDL_Scancode.SDL_SCANCODE_BACKSPACE);
            game.PumpInput();
            ui.Update();

            Assert.Equal((1, 1), (saved, pressed));
            Assert.True(check.Checked);
            Assert.Equal(1, number.IntValue);
            Assert.Equal(1, list.SelectedIndex);
            Assert.Equal("hi", box.Text);
            Assert.Same(box, ui.Focus);
            Assert.Equal("n=1", label.Text);

            for (int i = 0; i < 30; i++) { game.PumpInput(); ui.Update(); }   // past the double-click time
            Click(game, ui, 20, 133);
            Click(game, ui, 20, 133, hold: true);   // a double-click between h and i, held
            for (int i = 0; i < 3; i++) { game.PumpInput(); ui.Update(); }
            // The double-click selects the whole word.
            Assert.Equal("hi", box.SelectedText);

            Renderer.Instance.ClearScreen(0, 0, 0, 255);
            ui.Draw();
            int[] px = EnginePixels.Read(320, 200);
            var theme = UiTheme.Current;
            // (300, 100) is panel with no widget on it, so it shows the theme's panel colour.
            Assert.Equal((theme.Panel.r, theme.Panel.g, theme.Panel.b), EnginePixels.At(px, 320, 300, 100));

            // Enter is queued before the dialog opens. 0 is the first button, "Yes".
            PushKey(SDL.SDL_Scancode.SDL_SCANCODE_RETURN);
            Push(new SDL.SDL_Event { type = SDL.SDL_EventType.SDL_QUIT });   // bounds the modal loop should Enter be missed
            Assert.Equal(0, Dialog.AskModal(game, "Quit?", "Really quit?", "Yes", "No", "Later"));
        }
        finally
        {
            // Fonts go first, while the renderer they were made for still exists.
            UiTheme.Current.DisposeFonts();
            Renderer.Instance.Shutdown();
        }
    }
}
