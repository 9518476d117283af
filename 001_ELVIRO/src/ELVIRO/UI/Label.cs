using System.Drawing;
using SDL2;

namespace ELVIRO.UI;

/// <summary>Text with optional live provider, alignment and word-wrap.</summary>
public class Label : Widget
{
    public string Text = string.Empty;

    /// <summary>If set, replaces Text at every update (status bars, readouts).</summary>
    public Func<string>? TextProvider;
    public SDL.SDL_Color? Color;
    public bool Small;
    public TextAlign Align;

    /// <summary>Wrap to the current width; the label's own height then has to accommodate the wrapped lines
    /// (see WrappedHeight).</summary>
    public bool Wrap;

    public Label() => Opaque = false;

    /// <summary>Height the wrapped text needs at the current Bounds width.</summary>
    public int WrappedHeight => Lines().Count * (UiDraw.TextHeight(Small) + 2);

    protected override void Update()
    {
        if (TextProvider != null) Text = TextProvider() ?? string.Empty;
    }
    private List<string> Lines() => Wrap ? UiDraw.Wrap(Text, Math.Max(1, Bounds.Width), Small)
                                         : new List<string>(Text.Replace("\r", string.Empty).Split('\n'));
    protected override void Draw()
    {
        var color = Color ?? TextColor;
        var r = AbsoluteBounds;
        int y = r.Y;
        foreach (string line in Lines())
        {
            switch (Align)
            {
                case TextAlign.Center: UiDraw.Text(line, r.X + (r.Width - UiDraw.TextWidth(line, Small)) / 2, y, color, Small); break;
                case TextAlign.Right: UiDraw.TextRight(line, r.Right, y, color, Small); break;
                default: UiDraw.Text(line, r.X, y, color, Small); break;
            }
            y += UiDraw.TextHeight(Small) + 2;
        }
    }
}
