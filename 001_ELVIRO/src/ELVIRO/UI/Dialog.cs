using System.Drawing;
using SDL2;

namespace ELVIRO.UI;

/// <summary>A Panel that shows centered, optionally modally, on its own UiManager. Close() returns a
/// result value to the caller, which is how MessageBox-style prompts get their answers.</summary>
public class Dialog : Panel
{
    private Button? _default;
    private Button? _cancel;
    private UiManager? _ui;
    private readonly List<Button> _buttons = new();
    public Action<Dialog, object?>? Closed;
    public object? Result { get; private set; }

    public Dialog(string title, int width, int height)
    {
        Title = title;
        Bounds = new Rectangle(0, 0, width, height);
    }

    public int ContentTop => HeaderHeight + UiTheme.Current.Padding;

    public Button AddButton(string text, object? result, bool isDefault = false, bool isCancel = false)
    {
        var b = new Button { Text = text, Focusable = true };
        b.Click = () => Close(result);
        b.Bounds = new Rectangle(0, 0, 0, UiTheme.Current.ControlHeight);
        b.FitText(28);
        b.Bounds.Width = Math.Max(b.Bounds.Width, 76);
        _buttons.Add(b);
        Add(b);
        if (isDefault) _default = b;
        if (isCancel) _cancel = b;
        LayoutButtons();
        return b;
    }
    private void LayoutButtons()
    {
        int pad = UiTheme.Current.Padding, x = Bounds.Width - pad;
        for (int i = _buttons.Count - 1; i >= 0; i--)
        {
            var b = _buttons[i];
            x -= b.Bounds.Width;
            b.Bounds = new Rectangle(x, Bounds.Height - pad - b.Bounds.Height, b.Bounds.Width, b.Bounds.Height);
            x -= pad;
        }
    }

    /// <summary>Open on a manager; the manager owns update, draw, input and focus until the dialog closes.</summary>
    public void Show(UiManager ui)
    {
        _ui = ui;
        Result = null;
        LayoutButtons();
        ui.OpenDialog(this);
    }
    public void Close(object? result)
    {
        if (_ui == null) return;
        var manager = _ui;
        _ui = null;
        Result = result;
        manager.CloseDialog(this);
        Closed?.Invoke(this, result);
    }
    public bool IsOpen => _ui != null;

    /// <summary>Run a dialog as a modal: owns the loop until it closes, and returns the result.</summary>
    public object? ShowModal(GameBase game, Widget? focus = null)
    {
        if (game is null) throw new ArgumentNullException(nameof(game));
        var ui = new UiManager { ShowTooltips = false };
        Show(ui);
        if (focus != null) ui.SetFocus(focus);
        ModalStack.Add(ui);
        try
        {
            while (IsOpen)
            {
                if (game.IsExiting) { Close(null); break; }
                game.PumpInput();
                ui.Update();
                game.RenderFrame(DrawModalStack);
                SDL.SDL_Delay(15);
            }
        }
        finally { ModalStack.Remove(ui); }
        // Drain any button-up / key-up stragglers before the caller's loop observes input again.
        game.PumpInput();
        game.PumpInput();
        return Result;
    }

    /// <summary>Every open modal, drawn in the order it was opened.</summary>
    private static readonly List<UiManager> ModalStack = new();
    private static void DrawModalStack() { foreach (var ui in ModalStack) ui.Draw(); }

    /// <summary>Modal prompt: returns the index of the chosen button; anything else counts as the last.</summary>
    public static int AskModal(GameBase game, string title, string text, params string[] buttons)
    {
        if (buttons is null || buttons.Length == 0) buttons = new[] { "OK" };
        var result = BuildChoice(title, text, buttons).ShowModal(game);
        return result is int i ? i : buttons.Length - 1;
    }

    /// <summary>Enter clicks the default button, Escape the cancel button; key repeats are ignored.</summary>
    internal void HandleDialogKey(KeyEvent key)
    {
        if (key.Repeat) return;
        if ((key.Scancode == SDL.SDL_Scancode.SDL_SCANCODE_RETURN || key.Scancode == SDL.SDL_Scancode.SDL_SCANCODE_KP_ENTER) && _default != null)
            _default.Click?.Invoke();
        else if (key.Scancode == SDL.SDL_Scancode.SDL_SCANCODE_ESCAPE && _cancel != null)
            _cancel.Click?.Invoke();
    }
    protected override void Draw()
    {
        var t = UiTheme.Current;
        UiDraw.Fill(_ui?.Screen ?? new Rectangle(0, 0, 4000, 4000), t.Overlay);
        var r = AbsoluteBounds;
        UiDraw.Fill(new Rectangle(r.X + 4, r.Y + 4, r.Width, r.Height), new SDL.SDL_Color { r = 0, g = 0, b = 0, a = 90 });
        base.Draw();
        UiDraw.Outline(r, t.Dim);
    }

    /// <summary>A notification with an explicit OK button, answered through a callback. Escape closes it too
    /// (the same choice as pressing OK).</summary>
    public static Dialog ShowMessage(UiManager ui, string title, string? text, Action? closed = null)
        => ShowChoice(ui, title, text, new[] { "OK" }, _ => closed?.Invoke());

    /// <summary>A question with one answer per button, 0-based. [0] is the default, the last is Escape's choice.</summary>
    public static Dialog ShowChoice(UiManager ui, string title, string? text, string[] buttons, Action<int> chosen)
    {
        var dlg = BuildChoice(title, text, buttons);
        dlg.Closed = (_, result) => chosen?.Invoke((int)result!);
        dlg.Show(ui);
        return dlg;
    }

    /// <summary>The dialog box both the modal and the callback paths build on.</summary>
    private static Dialog BuildChoice(string title, string? text, string[] buttons)
    {
        var t = UiTheme.Current;
        int width = 440, pad = t.Padding;
        var label = new Label { Text = text!, Wrap = true, Bounds = new Rectangle(pad + 4, 0, width - 2 * pad - 8, 0) };
        label.Bounds.Height = label.WrappedHeight;
        int height = t.HeaderHeight + pad + label.Bounds.Height + pad + t.ControlHeight + 2 * pad;
        var dlg = new Dialog(title, width, height);
        label.Bounds.Y = dlg.ContentTop;
        dlg.Add(label);
        for (int i = 0; i < buttons.Length; i++)
            dlg.AddButton(buttons[i], i, isDefault: i == 0, isCancel: i == buttons.Length - 1);
        return dlg;
    }

    /// <summary>One line of text with OK/Cancel: Enter submits and Escape cancels, both close with result
    /// "ok"/"cancel"; done receives the text on ok.</summary>
    public static Dialog ShowPrompt(UiManager ui, string title, string prompt, string? initial, Action<string> done)
    {
        var t = UiTheme.Current;
        int width = 380, pad = t.Padding;
        var dlg = new Dialog(title, width,
            t.HeaderHeight + pad + UiDraw.TextHeight() + 6 + t.ControlHeight + pad + t.ControlHeight + 2 * pad);
        int content = dlg.ContentTop;
        dlg.Add(new Label { Text = prompt, Bounds = new Rectangle(pad + 4, content, width - 2 * pad - 8, UiDraw.TextHeight()) });
        var box = dlg.Add(new TextBox { Bounds = new Rectangle(pad + 4, content + UiDraw.TextHeight() + 6, width - 2 * pad - 8, t.ControlHeight), Text = initial ?? string.Empty });
        box.SelectAll();
        dlg.AddButton("OK", "ok", isDefault: true);
        dlg.AddButton("Cancel", "cancel", isCancel: true);
        dlg.Closed = (_, result) => { if ((string?)result == "ok") done?.Invoke(box.Text); };
        dlg.Show(ui);
        ui.SetFocus(box);
        return dlg;
    }
}
