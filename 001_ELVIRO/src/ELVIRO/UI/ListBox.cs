/*
 * Keeps a scrollable, selectable list whose rows come from CountProvider and ItemDrawer when a
 * provider is set, and from Items otherwise. _top is the first visible row. ClampTop keeps it in
 * range and runs from Update, Draw, the TopIndex setter, wheel, drag and ScrollIntoView, because
 * Count can change at any time. A left press on the scrollbar starts a thumb drag that
 * HandleMouseMove follows until release. A press on a row selects it and checks for a double click
 * using the manager's tick. Arrow and paging keys move the selection and scroll it into view.
 */
using System.Drawing;
using SDL2;

namespace ELVIRO.UI;

/// <summary>Selectable, scrollable item list. Rows come from a count+drawer pair when one is set (listing
/// thousands of instances without allocating), otherwise from the Items list.</summary>
public class ListBox : Widget
{
    public readonly List<string> Items = new();
    public bool SelectOnClick = true;

    /// <summary>
    /// -1 means no row is selected. The mouse and key handlers write this field directly, past the
    /// clamping setter, and they only ever store valid row numbers.
    /// </summary>
    private int _selected = -1;

    /// <summary>Selected row, or -1; setting it clamps to the existing rows.</summary>
    public int SelectedIndex
    {
        get => _selected;
        // For example, with Count 5, setting 9 gives 4 and setting -7 gives -1. With Count 0 every
        // value becomes -1.
        set => _selected = Math.Max(-1, Math.Min(value, Count - 1));
    }
    public void Select(int index)
    {
        SelectedIndex = index;
        // This reads the clamped value, so -1 leaves the scroll position alone.
        ScrollIntoView(_selected);
    }
    public Func<int>? CountProvider;
    /// <summary>
    /// The drawer receives the list, the row index, the row rectangle in screen coordinates
    /// (narrowed when the scrollbar shows), whether the row is selected and whether it is hovered.
    /// </summary>
    public Action<ListBox, int, Rectangle, bool, bool>? ItemDrawer;
    /// <summary>
    /// A value of 0 or less falls back to the theme's RowHeight.
    /// </summary>
    public int ItemHeight;

    public Action<ListBox>? SelectionChanged;
    /// <summary>Every click on a row (not empty space), with the button and the cursor's x so callers can pick a column.</summary>
    public Action<ListBox, int, int, int>? ItemClicked;
    public Action<ListBox, int>? ItemDoubleClicked;

    /// <summary>
    /// A negative provider count counts as an empty list.
    /// </summary>
    public int Count => CountProvider != null ? Math.Max(0, CountProvider()) : Items.Count;
    private int RowHeight => ItemHeight > 0 ? ItemHeight : UiTheme.Current.RowHeight;
    /// <summary>
    /// Only whole rows count, and there is never less than 1. For example, height 100 with 22px
    /// rows gives 4.
    /// </summary>
    public int VisibleRows => Math.Max(1, Bounds.Height / RowHeight);

    private int _top;
    public int TopIndex
    {
        get => _top;
        set { _top = value; ClampTop(); }
    }
    public void ScrollIntoView(int index)
    {
        if (index < 0) return;
        if (index < _top) _top = index;
        else if (index >= _top + VisibleRows) _top = index - VisibleRows + 1;
        ClampTop();
    }
    /// <summary>
    /// The range is 0 to Count-VisibleRows. With 10 rows and 4 visible that is 0..6, and it stays 0
    /// when every row fits.
    /// </summary>
    private void ClampTop() => _top = Math.Max(0, Math.Min(_top, Math.Max(0, Count - VisibleRows)));

    // Scrollbar inside the right edge (8px wide)
    private bool NeedsBar => Count > VisibleRows;
    private Rectangle BarRect { get { var r = AbsoluteBounds; return new Rectangle(r.Right - 8, r.Y, 8, r.Height); } }
    private Rectangle ThumbRect
    {
        get
        {
            var bar = BarRect;
            int total = Count, visible = VisibleRows;
            // The thumb is proportional to the share of rows visible, with a minimum of 16px. A
            // 100px bar showing 4 of 10 rows gives a 40px thumb.
            int h = Math.Max(16, bar.Height * visible / Math.Max(1, total));
            int travel = Math.Max(1, total - visible);
            // With a 40px thumb, a travel of 6 and _top 3, the thumb sits 60*3/6 = 30px down the
            // bar.
            int y = bar.Y + (bar.Height - h) * _top / travel;
            return new Rectangle(bar.X, y, bar.Width, h);
        }
    }
    /// <summary>
    /// This is the cursor's offset from the thumb top at grab time, so the thumb keeps its grip
    /// point while dragging.
    /// </summary>
    private int _dragGrab;
    private bool _draggingBar;

    /// <summary>
    /// Starting at -1000 keeps the first click from ever counting as a double click.
    /// </summary>
    private int _lastClickTick = -1000, _lastClickRow = -1;

    private int RowAt(int y)
    {
        int row = _top + (y - AbsoluteBounds.Y) / RowHeight;
        return row >= 0 && row < Count ? row : -1;
    }

    protected override void Update()
    {
        ClampTop();
        // If the rows shrink, the selection moves back to the last row. An empty list gives -1.
        if (_selected >= Count) _selected = Count - 1;
    }
    protected override void Draw()
    {
        var t = UiTheme.Current;
        var r = AbsoluteBounds;
        UiDraw.Fill(r, t.Dark);
        // Clamps again because Items or the provider may have changed since Update.
        ClampTop();
        var mouse = MouseInput.Instance;
        UiDraw.PushClip(r);
        int rowH = RowHeight;
        int count = Count;
        int rowW = r.Width - (NeedsBar ? 8 : 0);
        // The loop stops after the last row or once a row would start below the bottom. A partly
        // visible row is cut off by the clip.
        for (int i = _top; i < count && (i - _top) * rowH < r.Height; i++)
        {
            // Leaves a 2px gap between rows.
            var row = new Rectangle(r.X, r.Y + (i - _top) * rowH, rowW, rowH - 2);
            bool selected = i == _selected;
            bool hovered = IsHovered && row.Contains(mouse.X, mouse.Y);
            if (selected) UiDraw.Fill(row, t.Selected);
            else if (hovered) UiDraw.Fill(row, t.ButtonBack);
            if (ItemDrawer != null) ItemDrawer(this, i, row, selected, hovered);
            else if (CountProvider == null && i < Items.Count) UiDraw.TextLeft(Items[i], row, 8, TextColor);
        }
        if (NeedsBar)
        {
            UiDraw.Fill(BarRect, t.Panel);
            UiDraw.Fill(ThumbRect, _draggingBar ? t.Dim : t.Line);
        }
        UiDraw.PopClip();
        if (HasFocus) UiDraw.Outline(r, t.Accent);
    }
    public override void HandleMouseDown(int x, int y, int button)
    {
        if (button == 1 && NeedsBar && BarRect.Contains(x, y))
        {
            var thumb = ThumbRect;
            _draggingBar = true;
            // Grabbing the thumb keeps the grab offset. Pressing elsewhere on the bar centres the
            // thumb on the cursor, and the following move call jumps there at once.
            _dragGrab = thumb.Contains(x, y) ? y - thumb.Y : thumb.Height / 2;
            HandleMouseMove(x, y);
            return;
        }
        int row = RowAt(y);
        if (row < 0) return;
        // Only a left click changes the selection, and SelectionChanged fires only when the row
        // actually differs.
        if (button == 1 && SelectOnClick && row != _selected)
        {
            _selected = row;
            SelectionChanged?.Invoke(this);
        }
        // Without a manager the tick is 0. x is passed on relative to the list's left edge.
        int tick = Manager?.Tick ?? 0, localX = x - AbsoluteBounds.X;
        ItemClicked?.Invoke(this, row, button, localX);
        if (button == 1)
        {
            // A second left click on the same row within 25 ticks is a double click. Resetting to
            // -1000 stops a third click from counting as another one.
            if (tick - _lastClickTick < 25 && _lastClickRow == row)
            {
                _lastClickTick = -1000;
                ItemDoubleClicked?.Invoke(this, row);
            }
            else { _lastClickTick = tick; _lastClickRow = row; }
        }
    }
    public override void HandleMouseMove(int x, int y)
    {
        if (!_draggingBar) return;
        var bar = BarRect;
        int thumbH = ThumbRect.Height;
        int travel = Math.Max(1, bar.Height - thumbH);
        int thumbTop = Math.Max(0, Math.Min(travel, y - _dragGrab - bar.Y));
        // This maps the thumb position to a row offset. A 100px bar with a 40px thumb gives a
        // travel of 60, so thumbTop 30 with 6 scrollable rows gives round(0.5*6) = 3.
        _top = (int)Math.Round((double)thumbTop / travel * Math.Max(0, Count - VisibleRows));
        ClampTop();
    }
    /// <summary>
    /// Releasing any button ends a drag.
    /// </summary>
    public override void HandleMouseUp(int x, int y, int button) => _draggingBar = false;

    public override bool HandleWheel(int x, int y, int delta)
    {
        // Nothing to scroll when everything fits; leave the wheel unhandled.
        if (!NeedsBar) return false;
        // A positive delta scrolls toward lower indexes.
        _top -= delta;
        ClampTop();
        return true;
    }

    public override bool HandleKey(KeyEvent key)
    {
        // The key is left unhandled when the list lacks focus or is empty, so other widgets can
        // take it.
        if (!HasFocus || Count == 0) return false;
        int newSel = _selected;
        switch (key.Scancode)
        {
            // With no selection (-1), both Up and Down land on row 0.
            case SDL.SDL_Scancode.SDL_SCANCODE_UP: newSel = Math.Max(0, _selected - 1); break;
            case SDL.SDL_Scancode.SDL_SCANCODE_DOWN: newSel = Math.Min(Count - 1, _selected + 1); break;
            case SDL.SDL_Scancode.SDL_SCANCODE_PAGEUP: newSel = Math.Max(0, _selected - VisibleRows); break;
            case SDL.SDL_Scancode.SDL_SCANCODE_PAGEDOWN: newSel = Math.Min(Count - 1, _selected + VisibleRows); break;
            case SDL.SDL_Scancode.SDL_SCANCODE_HOME: newSel = 0; break;
            case SDL.SDL_Scancode.SDL_SCANCODE_END: newSel = Count - 1; break;
            default: return false;
        }
        if (newSel != _selected)
        {
            _selected = newSel;
            ScrollIntoView(_selected);
            SelectionChanged?.Invoke(this);
        }
        // Navigation keys are consumed even at the ends of the list.
        return true;
    }
}
