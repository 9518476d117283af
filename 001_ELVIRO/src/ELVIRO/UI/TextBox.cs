/*
 * Implements a single-line editable text field that a UiManager drives with keys, typed text and
 * mouse events. Its state is the text, a caret and anchor index pair whose range is the selection,
 * and a horizontal pixel scroll. Every path that moves the caret or changes the text ends in
 * KeepCaretVisible, so the scroll follows the caret. Edits finish in AfterEdit, which raises
 * TextChanged only when the text actually differs. Double-click and caret-blink timing use the
 * manager's Tick, so a detached box reads tick 0.
 */
using System;
using System.Text;
using SDL2;
using static SDL2.SDL;

namespace ELVIRO.UI {
    /// <summary>
    /// One-line editable text field: caret, selection, click placement,
    /// double-click to select all, shift+arrows, home/end, ctrl+A/C/X/V.
    /// CharFilter decides which typed characters are accepted; MaxLength caps
    /// the length.
    /// </summary>
    public class TextBox : Widget {
        /// <summary>
        /// Counted in manager ticks, one per Update: a second left press fewer than 25 ticks after
        /// the first selects everything.
        /// </summary>
        const int DoubleClickTicks = 25;
        /// <summary>
        /// The caret is shown for 30 ticks and hidden for 30, counted from _blinkStart.
        /// </summary>
        const int CaretBlinkTicks = 30;

        string _text = string.Empty;
        int _caret, _anchor; // anchor == caret when nothing is selected
        int _scrollX; // pixels scrolled off the left
        int _blinkStart; // tick the caret last moved (caret is solid right after)
        /// <summary>
        /// -1000 keeps the first click from counting as a double-click. It is set again after a
        /// double-click, so a third quick click starts over and dragging does not undo the
        /// select-all.
        /// </summary>
        int _lastClickTick = -1000;
        public string Placeholder = string.Empty;
        /// <summary>Maximum length in characters (0 = unlimited).</summary>
        public int MaxLength;
        /// <summary>Allows a character into the field; null allows every printable character.</summary>
        public Func<char, bool> CharFilter;
        /// <summary>True while the contents must not change, though they stay selectable/copyable.</summary>
        public bool ReadOnly;
        public Action<TextBox> TextChanged;
        public Action<TextBox> Submitted;
        public Action<TextBox> Blurred;

        public TextBox() { Focusable = true; }

        public override bool AcceptsText { get { return !ReadOnly; } }
        public string Text {
            get { return _text; }
            set {
                _text = value ?? string.Empty;
                // The caret goes to the end with no selection, and the scroll is recomputed from
                // zero so long text shows its tail. Setting Text does not raise TextChanged.
                _caret = _anchor = _text.Length;
                _scrollX = 0;
                KeepCaretVisible();
            }
        }
        public int Caret {
            get { return _caret; }
            set { MoveCaret(value, false); }
        }
        public string SelectedText { get { return _text.Substring(SelectionStart, SelectionLength); } }
        public int SelectionStart { get { return Math.Min(_caret, _anchor); } }
        public int SelectionLength { get { return Math.Abs(_caret - _anchor); } }

        public void SelectAll() { _anchor = 0; _caret = _text.Length; KeepCaretVisible(); }

        /// <summary>
        /// 12 is the 6-pixel padding on each side used in Draw; the clamp keeps the width at least
        /// 1.
        /// </summary>
        int InnerWidth { get { return Math.Max(1, Bounds.Width - 12); } }

        /// <summary>
        /// Pixel width of the first index characters, with index clamped to 0..Length; it is 0 when
        /// the theme has no font.
        /// </summary>
        int XOf(int index) { return UiDraw.TextWidth(_text.Substring(0, Math.Max(0, Math.Min(index, _text.Length))), false); }

        // character index nearest a local x
        int IndexAt(int localX) {
            // Returns the first index whose following character's midpoint lies right of localX.
            // Example: with XOf(1)=8 and XOf(2)=16, localX 5 fails at i=0 (midpoint 4) and stops
            // at i=1 (midpoint 12), giving index 1.
            int best = 0;
            for (int i = 0; i <= _text.Length; i++) {
                int prefix = XOf(i);
                int boundary = i < _text.Length ? XOf(i + 1) : prefix;
                if (localX < (prefix + boundary) / 2 || i == _text.Length) { best = i; break; }
            }
            return best;
        }

        /// <summary>
        /// The index is clamped to the text. Without extendSelection the anchor collapses onto the
        /// caret, and the blink restarts so the caret is solid right after it moves.
        /// </summary>
        void MoveCaret(int index, bool extendSelection) {
            _caret = Math.Max(0, Math.Min(index, _text.Length));
            if (!extendSelection) _anchor = _caret;
            _blinkStart = Manager == null ? 0 : Manager.Tick;
            KeepCaretVisible();
        }

        void KeepCaretVisible() {
            int x = XOf(_caret);
            // Example: with InnerWidth 100, caret x 150 and scroll 0, 150 is greater than 98, so
            // the scroll becomes 52 and the caret sits 2 pixels inside the right edge.
            if (x - _scrollX > InnerWidth - 2) _scrollX = x - InnerWidth + 2;
            if (x - _scrollX < 0) _scrollX = x;
            int total = UiDraw.TextWidth(_text, false);
            // The final clamp keeps the scroll between 0 and the point where the text end sits 2
            // pixels from the right edge, so deleting text pulls the view back.
            _scrollX = Math.Max(0, Math.Min(_scrollX, Math.Max(0, total - InnerWidth + 2)));
        }

        /// <summary>
        /// Callers run AfterEdit themselves after this.
        /// </summary>
        void DeleteSelection() {
            int start = SelectionStart;
            _text = _text.Remove(start, SelectionLength);
            _caret = _anchor = start;
        }

        /// <summary>Inserts text at the caret, replacing the selection, dropping disallowed characters.</summary>
        void Insert(string text) {
            if (ReadOnly || string.IsNullOrEmpty(text)) return;
            var accepted = new StringBuilder();
            // Control characters below 32 and DEL are dropped before CharFilter is consulted.
            foreach (char c in text) { if (c >= 32 && c != 127 && (CharFilter == null || CharFilter(c))) accepted.Append(c); }
            if (accepted.Length == 0) return;
            string old = _text;
            int start = SelectionStart;
            string without = _text.Remove(start, SelectionLength);
            string insert = accepted.ToString();
            // The cap is measured against the text with the selection already removed. Example:
            // with MaxLength 5 and "cd" selected in "abcde", the remainder "abe" leaves room for
            // 2, so pasting "xyz" gives "abxye".
            if (MaxLength > 0) insert = insert.Substring(0, Math.Max(0, Math.Min(insert.Length, MaxLength - without.Length)));
            _text = without.Insert(start, insert);
            _caret = _anchor = start + insert.Length;
            AfterEdit(old);
        }

        void AfterEdit(string old) {
            _blinkStart = Manager == null ? 0 : Manager.Tick;
            KeepCaretVisible();
            if (old != _text && TextChanged != null) TextChanged(this);
        }

        public override void HandleText(string text) { Insert(text); }

        public override bool HandleKey(KeyEvent key) {
            // Unfocused boxes return false, so the key goes on to other handlers.
            if (!HasFocus) return false;
            string old = _text;
            switch (key.Scancode) {
                case SDL_Scancode.SDL_SCANCODE_LEFT:
                    // A plain arrow with a selection collapses it to that side instead of moving
                    // further.
                    if (!key.Shift && SelectionLength > 0) MoveCaret(SelectionStart, false); else MoveCaret(_caret - 1, key.Shift);
                    return true;
                case SDL_Scancode.SDL_SCANCODE_RIGHT:
                    if (!key.Shift && SelectionLength > 0) MoveCaret(SelectionStart + SelectionLength, false); else MoveCaret(_caret + 1, key.Shift);
                    return true;
                case SDL_Scancode.SDL_SCANCODE_HOME: MoveCaret(0, key.Shift); return true;
                case SDL_Scancode.SDL_SCANCODE_END: MoveCaret(_text.Length, key.Shift); return true;
                case SDL_Scancode.SDL_SCANCODE_BACKSPACE:
                    if (!ReadOnly) {
                        // At index 0 with nothing selected, the text stays the same, so AfterEdit
                        // only restarts the blink.
                        if (SelectionLength > 0) DeleteSelection(); else if (_caret > 0) { _text = _text.Remove(_caret - 1, 1); _caret = _anchor = _caret - 1; }
                        AfterEdit(old);
                    }
                    return true;
                case SDL_Scancode.SDL_SCANCODE_DELETE:
                    if (!ReadOnly) {
                        if (SelectionLength > 0) DeleteSelection(); else if (_caret < _text.Length) _text = _text.Remove(_caret, 1);
                        AfterEdit(old);
                    }
                    return true;
                case SDL_Scancode.SDL_SCANCODE_RETURN:
                case SDL_Scancode.SDL_SCANCODE_KP_ENTER:
                    // Enter is consumed only when Submitted is set; otherwise it bubbles to
                    // parents and the dialog.
                    if (Submitted != null) { Submitted(this); return true; } return false;
                case SDL_Scancode.SDL_SCANCODE_A:
                    if (key.Ctrl) { SelectAll(); return true; } return false;
                case SDL_Scancode.SDL_SCANCODE_C:
                    if (key.Ctrl) { Copy(); return true; } return false;
                case SDL_Scancode.SDL_SCANCODE_X:
                    // Cutting copies even when ReadOnly but deletes only when the box is editable.
                    if (key.Ctrl) { Copy(); if (!ReadOnly && SelectionLength > 0) { DeleteSelection(); AfterEdit(old); } return true; } return false;
                case SDL_Scancode.SDL_SCANCODE_V:
                    if (key.Ctrl) {
                        // Carriage returns are removed and line feeds become spaces, so CRLF turns
                        // into one space; Insert then filters the characters and applies the cap.
                        if (SDL_HasClipboardText() == SDL_bool.SDL_TRUE) Insert((SDL_GetClipboardText() ?? string.Empty).Replace("\r", string.Empty).Replace("\n", " "));
                        return true;
                    }
                    return false;
            }
            return false;
        }

        void Copy() { if (SelectionLength > 0) SDL_SetClipboardText(SelectedText); }

        public override void HandleMouseDown(int x, int y, int button) {
            if (button != 1) return;
            UiManager m = Manager;
            int now = m == null ? 0 : m.Tick;
            if (now - _lastClickTick < DoubleClickTicks) { SelectAll(); _lastClickTick = -1000; return; }
            _lastClickTick = now;
            // Mouse x becomes text-local by subtracting the box's absolute left edge and 6-pixel
            // padding, then adding the scroll.
            MoveCaret(IndexAt(x - AbsoluteBounds.X - 6 + _scrollX), false);
        }

        /// <summary>
        /// Runs while this box holds the mouse capture; it extends the selection from the anchor
        /// set at the press.
        /// </summary>
        public override void HandleMouseMove(int x, int y) {
            // a double-click's select-all (click tick reset) holds while its button stays down
            if (IsPressed && MouseInput.Instance.LeftMouse && _lastClickTick != -1000)
                MoveCaret(IndexAt(x - AbsoluteBounds.X - 6 + _scrollX), true);
        }

        public override void HandleFocusLost() {
            // Losing focus collapses the selection onto the caret, which hides the highlight.
            _anchor = _caret;
            if (Blurred != null) Blurred(this);
        }

        public override void HandleFocusGained() { _blinkStart = Manager == null ? 0 : Manager.Tick; }

        protected override void Draw() {
            UiTheme t = UiTheme.Current;
            System.Drawing.Rectangle b = AbsoluteBounds;
            bool enabled = IsEnabledInTree;
            UiDraw.Fill(b, t.Dark);
            UiDraw.Outline(b, HasFocus ? t.Accent : t.Line);
            System.Drawing.Rectangle inner = new System.Drawing.Rectangle(b.X + 6, b.Y + 2, b.Width - 12, b.Height - 4);
            UiDraw.PushClip(inner);
            int ty = b.Y + (b.Height - UiDraw.TextHeight(false)) / 2;
            // The placeholder appears only when the box is empty and unfocused.
            if (_text.Length == 0 && !HasFocus) UiDraw.Text(Placeholder, inner.X, ty, t.Disabled);
            if (HasFocus && SelectionLength > 0) {
                int x1 = inner.X - _scrollX + XOf(SelectionStart);
                int x2 = inner.X - _scrollX + XOf(SelectionStart + SelectionLength);
                UiDraw.Fill(new System.Drawing.Rectangle(x1, inner.Y, x2 - x1, inner.Height), t.TextSelection);
            }
            UiDraw.Text(_text, inner.X - _scrollX, ty, enabled ? t.Text : t.Disabled);
            UiManager m = Manager;
            // The caret is visible while the elapsed ticks divided by 30 is even. Example: 45
            // ticks after a move gives 1, so the caret is hidden.
            if (HasFocus && m != null && ((m.Tick - _blinkStart) / CaretBlinkTicks) % 2 == 0) {
                UiDraw.Fill(new System.Drawing.Rectangle(inner.X - _scrollX + XOf(_caret), inner.Y + 1, 1, inner.Height - 2), t.Accent);
            }
            UiDraw.PopClip();
        }
    }
}
