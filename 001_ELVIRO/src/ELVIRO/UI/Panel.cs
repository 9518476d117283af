/*
 * Draws a filled rectangle with an optional outline and a title strip, where one title is drawn
 * left-aligned and one right-aligned in dim text. HeaderHeight is nonzero only when either title
 * has text, and subclasses use it to place content below the strip. Children are clipped to the
 * panel.
 */
using SDL2;

namespace ELVIRO.UI;

/// <summary>Bordered chrome with an optional titled header strip (also useful unbordered as a layout group).</summary>
public class Panel : Widget
{
    public string Title = string.Empty;
    public string TitleRight = string.Empty;
    public bool Border = true;
    public SDL.SDL_Color? BackColor;

    public Panel() { }

    public int HeaderHeight => Title.Length > 0 || TitleRight.Length > 0 ? UiTheme.Current.HeaderHeight : 0;

    protected override bool ClipChildren => true;
    protected override void Draw()
    {
        var t = UiTheme.Current;
        var r = AbsoluteBounds;
        UiDraw.Fill(r, BackColor ?? t.Panel);
        if (Border) UiDraw.Outline(r, t.Line);
        // The header has no fill of its own; the titles are drawn straight over the panel
        // background.
        if (HeaderHeight > 0)
        {
            UiDraw.Text(Title, r.X + 8, r.Y + 4, t.Dim);
            UiDraw.TextRight(TitleRight, r.Right - 8, r.Y + 4, t.Dim);
        }
    }
}
