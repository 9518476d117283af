using System.Drawing;
using SDL2;

namespace ELVIRO.UI;

/// <summary>Message line + optional right-aligned readout (turn number, position). The hovered widget's
/// tooltip takes the left side while it lasts.</summary>
public class StatusBar : Widget
{
    private string _message = string.Empty;
    private int _messageTicks;

    public Func<string>? DefaultLeft;
    public Func<string>? Right;

    public StatusBar() { }

    /// <summary>Show a transient message for the given number of update ticks.</summary>
    public void Say(string text, int ticks = 300) { _message = text ?? string.Empty; _messageTicks = ticks; }
    protected override void Update() { if (_messageTicks > 0) _messageTicks--; }

    protected override void Draw()
    {
        var t = UiTheme.Current;
        var r = AbsoluteBounds;
        UiDraw.Fill(r, t.Panel);
        UiDraw.Fill(new Rectangle(r.X, r.Y, r.Width, 1), t.Line);
        string tip = Manager?.HoverTip ?? string.Empty;
        string left;
        SDL.SDL_Color color;
        if (tip.Length > 0) { left = tip; color = t.Dim; }
        else if (_messageTicks > 0) { left = _message; color = t.Accent; }
        else { left = DefaultLeft?.Invoke() ?? string.Empty; color = t.Text; }
        int y = r.Y + (r.Height - UiDraw.TextHeight()) / 2;
        UiDraw.Text(left, r.X + 8, y, color);
        if (Right != null) UiDraw.TextRight(Right(), r.Right - 8, y, t.Dim);
    }
}
