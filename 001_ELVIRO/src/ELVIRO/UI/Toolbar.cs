/*
 * Lays out buttons left to right using a running _nextX position, with a 4px gap after each
 * button. Separators only widen the gap and record an x offset, which Draw turns into a 1px
 * vertical line over the strip background.
 */
using System.Drawing;
using SDL2;

namespace ELVIRO.UI;

/// <summary>Horizontal strip of icon/text buttons with separators - for quick-save/load bars and tool palettes.</summary>
public class Toolbar : Widget
{
    private int _nextX = 6;
    private readonly List<int> _separators = new();

    public Toolbar() { }
    public Button AddButton(string text, string tip, Action click, Func<bool>? enabledWhen = null, Func<bool>? activeWhen = null)
    {
        int h = UiTheme.Current.ControlHeight;
        var b = new Button(text, click) { Tip = tip, EnabledWhen = enabledWhen, ActiveWhen = activeWhen };
        // Buttons are centred on the toolbar's height at the time they are added, so Bounds must
        // be set before calling AddButton.
        b.Bounds = new Rectangle(_nextX, (Bounds.Height - h) / 2, 0, h);
        b.FitText(20);
        _nextX += b.Bounds.Width + 4;
        Add(b);
        return b;
    }
    public void AddSeparator() { _nextX += 8; _separators.Add(_nextX - 6); }
    protected override void Draw()
    {
        var t = UiTheme.Current;
        var r = AbsoluteBounds;
        UiDraw.Fill(r, t.Panel);
        UiDraw.Fill(new Rectangle(r.X, r.Bottom - 1, r.Width, 1), t.Line);
        foreach (int x in _separators) UiDraw.Fill(new Rectangle(r.X + x, r.Y + 6, 1, r.Height - 12), t.Line);
    }
}
