using System;
using System.Collections.Generic;
using System.Drawing;
using SDL2;

namespace ELVIRO.UI {
    /// <summary>
    /// Owns the widget tree: routes mouse and keyboard input, tracks focus, hover
    /// and mouse capture, ticks and draws every frame, and keeps open dialogs on
    /// top. Create one per window, add children to Root, then each frame call
    /// Update() before resolving input and Draw() after the world is rendered.
    /// </summary>
    public sealed class UiManager {
        /// <summary>
        /// Dialogs are kept in open order; the last entry is the top one, and only it receives
        /// hover, clicks and Tab cycling.
        /// </summary>
        readonly Widget.RootWidget _root = new Widget.RootWidget();
        readonly List<Dialog> _dialogs = new List<Dialog>();
        Widget _focus;
        Widget _lastHover;
        int _tick, _hoverTicks;
        /// <summary>
        /// Starting at -1 makes the first Update count as a mouse move, so the hover timer begins
        /// at zero.
        /// </summary>
        int _lastMouseX = -1;
        int _lastMouseY = -1;

        public int TooltipDelay = 40; // ticks the mouse rests before the tip appears
        public bool ShowTooltips = true;

        public UiManager() {
            _root.Owner = this;
            // Math.Max(1, ...) keeps the root at least 1x1 even if the renderer reports a zero
            // logical size.
            _root.Bounds = new Rectangle(0, 0, Math.Max(1, Renderer.Instance.LogicalWidth), Math.Max(1, Renderer.Instance.LogicalHeight));
        }

        public Widget Root { get { return _root; } }
        public Rectangle Screen { get { return _root.Bounds; } }
        public Widget Focus { get { return _focus; } }
        public Widget Hover { get; private set; }
        public Widget Capture { get; private set; }

        /// <summary>True when the mouse is over a widget or a dialog is open this frame.</summary>
        public bool MouseOverUi { get; private set; }
        /// <summary>True while the mouse is captured by a widget (a drag is in progress).</summary>
        public bool MouseCaptured { get { return Capture != null; } }
        /// <summary>Set during Update when the last press landed on the UI or a dialog's backdrop;
        /// callers read this to ignore that click.</summary>
        public bool PressConsumed { get; private set; }
        public bool WheelConsumed { get; private set; }
        /// <summary>True when keystrokes go to a text box (start text input, block world shortcuts).</summary>
        public bool TextEditing { get { return _focus != null && _focus.AcceptsText; } }
        public bool HasModal { get { return _dialogs.Count > 0; } }

        public void SetFocus(Widget widget) {
            // Returning early stops the same widget from getting a lost and then a gained
            // notification.
            if (widget == _focus) return;
            Widget old = _focus;
            _focus = widget;
            // The old widget is notified after _focus has already changed, so its handler sees the
            // new focus.
            if (old != null) old.HandleFocusLost();
            if (_focus != null) {
                _focus.HandleFocusGained();
                if (_focus.AcceptsText) TextInput.Instance.Start();
                else TextInput.Instance.Stop();
            }
            else {
                TextInput.Instance.Stop();
            }
        }

        internal void OpenDialog(Dialog dialog) {
            _dialogs.Add(dialog);
            _root.Add(dialog);
            // The dialog is centred horizontally and placed a third of the way down, never closer
            // than 8 px to the top. For example, a 200x120 dialog on a 640x480 screen lands at
            // (220, 120).
            dialog.Bounds = new Rectangle((Screen.Width - dialog.Bounds.Width) / 2, Math.Max(8, (Screen.Height - dialog.Bounds.Height) / 3),
                                          dialog.Bounds.Width, dialog.Bounds.Height);
            // focus the first focusable widget in the dialog
            var focusables = new List<Widget>();
            dialog.CollectFocusable(focusables);
            SetFocus(focusables.Count > 0 ? focusables[0] : null);
        }

        internal void CloseDialog(Dialog dialog) {
            _dialogs.Remove(dialog);
            _root.Remove(dialog);
            // Removing the dialog may detach the focused widget; focus is dropped only if it is no
            // longer under the root.
            if (_focus != null && !IsInTree(_focus)) SetFocus(null);
        }

        internal void Forget(Widget widget) {
            // This clears any reference to the widget itself or to any of its descendants, so a
            // removed subtree keeps no capture, focus or hover.
            if (Capture != null && IsInside(Capture, widget)) Capture = null;
            if (_focus != null && IsInside(_focus, widget)) SetFocus(null);
            if (Hover != null && IsInside(Hover, widget)) Hover = null;
        }

        static bool IsInside(Widget w, Widget ancestor) {
            for (; w != null; w = w.Parent) if (w == ancestor) return true;
            return false;
        }

        bool IsInTree(Widget w) {
            for (; w != null; w = w.Parent) if (w == _root) return true;
            return false;
        }

        Dialog TopDialog { get { return _dialogs.Count > 0 ? _dialogs[_dialogs.Count - 1] : null; } }

        /// <summary>Rising tick count, one per Update.</summary>
        public int Tick { get { return _tick; } }

        /// <summary>Tooltip of the widget under the cursor (or its nearest ancestor with one), else empty.</summary>
        public string HoverTip { get; private set; } = string.Empty;

        /// <summary>Updates widgets and routes SDL events. Call once per frame before falling through to app input.</summary>
        public void Update() {
            _tick++;
            MouseInput mouse = MouseInput.Instance;
            TextInput text = TextInput.Instance;
            _root.Tick();

            Dialog top = TopDialog;
            // While a dialog is open, only the top dialog is hit-tested, so widgets beneath it get
            // no hover or clicks.
            Widget under = top != null ? top.HitTest(mouse.X, mouse.Y) : _root.HitTest(mouse.X, mouse.Y);
            Hover = under;
            MouseOverUi = under != null || top != null;
            PressConsumed = false;
            WheelConsumed = false;
            // Any change of widget or any cursor movement restarts the count. The tooltip appears
            // only after TooltipDelay still ticks.
            if (under != _lastHover || mouse.X != _lastMouseX || mouse.Y != _lastMouseY) _hoverTicks = 0; else _hoverTicks++;
            _lastHover = under;
            _lastMouseX = mouse.X;
            _lastMouseY = mouse.Y;
            HoverTip = FindTip(under);

            // ---------- press ----------
            bool left = mouse.LeftPressed, middle = mouse.MiddlePressed, right = mouse.RightPressed;
            if (left || middle || right) {
                if (under != null) {
                    PressConsumed = true;
                    Widget target = under;
                    while (target != null && !target.Focusable) target = target.Parent;
                    SetFocus(target);
                    // An existing capture is kept, so a second button pressed mid-drag does not
                    // steal the drag.
                    if (Capture == null) Capture = under;
                    if (left) under.HandleMouseDown(mouse.X, mouse.Y, 1);
                    if (middle) under.HandleMouseDown(mouse.X, mouse.Y, 2);
                    if (right) under.HandleMouseDown(mouse.X, mouse.Y, 3);
                }
                else {
                    PressConsumed = top != null; // dialogs' blank backdrop swallows clicks
                    if (top == null) SetFocus(null);
                }
            }

            // ---------- capture (drag routing) ----------
            if (Capture != null) {
                Widget c = Capture;
                c.HandleMouseMove(mouse.X, mouse.Y);
                // Capture also ends when no button is held, which covers a release that was never
                // reported.
                if (mouse.LeftReleased || mouse.MiddleReleased || mouse.RightReleased || (!mouse.LeftMouse && !mouse.MiddleMouse && !mouse.RightMouse)) {
                    // Capture is already null while HandleMouseUp runs.
                    Capture = null;
                    if (mouse.LeftReleased) c.HandleMouseUp(mouse.X, mouse.Y, 1);
                    if (mouse.MiddleReleased) c.HandleMouseUp(mouse.X, mouse.Y, 2);
                    if (mouse.RightReleased) c.HandleMouseUp(mouse.X, mouse.Y, 3);
                }
            }

            // ---------- wheel ----------
            if (mouse.WheelDelta != 0 && MouseOverUi) {
                WheelConsumed = true;
                for (Widget w = under; w != null; w = w.Parent) if (w.HandleWheel(mouse.X, mouse.Y, mouse.WheelDelta)) break;
            }

            // ---------- keyboard ----------
            string typed = text.Text;
            foreach (KeyEvent key in text.Keys) DispatchKey(key);
            if (typed.Length > 0 && _focus != null && _focus.AcceptsText) _focus.HandleText(typed);
        }

        void DispatchKey(KeyEvent key) {
            // A key bubbles from the focused widget to the root. Tab and the dialog key handler
            // are used only if no widget claims the key.
            for (Widget w = _focus; w != null; w = w.Parent) if (w.HandleKey(key)) return;
            if (key.Scancode == SDL.SDL_Scancode.SDL_SCANCODE_TAB) { MoveFocus(key.Shift ? -1 : 1); return; }
            Dialog top = TopDialog;
            if (top != null) top.HandleDialogKey(key);
        }

        void MoveFocus(int direction) {
            var focusables = new List<Widget>();
            // With a dialog open, Tab cycles only within the top dialog.
            Widget scope = TopDialog ?? (Widget)_root;
            scope.CollectFocusable(focusables);
            if (focusables.Count == 0) return;
            int i = focusables.IndexOf(_focus);
            // The index wraps around. With 3 focusables, index 0 and direction -1 gives (0 - 1 +
            // 3) % 3 = 2. With no current focus, forward picks the first widget and backward picks
            // the last.
            i = i < 0 ? (direction > 0 ? 0 : focusables.Count - 1) : (i + direction + focusables.Count) % focusables.Count;
            SetFocus(focusables[i]);
        }

        static string FindTip(Widget w) {
            while (w != null) { if (!string.IsNullOrEmpty(w.Tip)) return w.Tip; w = w.Parent; }
            return string.Empty;
        }

        // ---------- drawing ----------

        /// <summary>Draws every visible widget and the tooltip. Call after the world is rendered.</summary>
        public void Draw() {
            UiDraw.ResetClip();
            _root.DrawTree();
            // Tooltips are hidden while a widget holds capture.
            if (ShowTooltips && HoverTip.Length > 0 && _hoverTicks >= TooltipDelay && Capture == null) DrawTooltip(HoverTip);
        }

        void DrawTooltip(string tip) {
            UiTheme t = UiTheme.Current;
            // The width is capped at the screen width minus 8, so long tips never exceed the
            // screen.
            int w = Math.Min(UiDraw.TextWidth(tip, true) + 12, Screen.Width - 8), h = UiDraw.TextHeight(true) + 8;
            MouseInput mouse = MouseInput.Instance;
            // The tip is clamped to stay at least 4 px inside the left and right edges.
            int x = Math.Max(4, Math.Min(mouse.X + 14, Screen.Width - w - 4));
            // If the tip would run past the bottom edge, it is drawn above the cursor instead.
            int y = mouse.Y + 22 + h > Screen.Height ? mouse.Y - h - 6 : mouse.Y + 22;
            Rectangle r = new Rectangle(x, y, w, h);
            UiDraw.Fill(r, t.TooltipBack);
            UiDraw.Outline(r, t.Line);
            UiDraw.Text(tip, r.X + 6, r.Y + 4, t.Text, true);
        }
    }
}
