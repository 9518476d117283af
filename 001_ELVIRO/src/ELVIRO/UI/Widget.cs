using System;
using System.Collections.Generic;
using System.Drawing;
using SDL2;

namespace ELVIRO.UI {
    /// <summary>
    /// Base of every widget: a rectangle in its parent's coordinates (top-left
    /// origin, same as the mouse) that holds child widgets. Visibility and
    /// Enabled cascade down the tree; hit testing goes front to back.
    /// </summary>
    public abstract class Widget {
        Widget _parent;
        readonly List<Widget> _children = new List<Widget>();

        public Rectangle Bounds;
        public bool Visible = true;
        public bool Enabled = true;
        /// <summary>Blocks clicks on whatever is behind this widget; when off, clicks fall through.</summary>
        public bool Opaque = true;
        public Func<bool> VisibleWhen;
        public Func<bool> EnabledWhen;
        public string Tip; // hover tooltip
        public object Tag;
        public bool Focusable;

        protected Widget() {}

        public Widget Parent { get { return _parent; } }
        /// <summary>True when typing goes to this widget (text boxes override).</summary>
        public virtual bool AcceptsText { get { return false; } }
        public IReadOnlyList<Widget> Children { get { return _children; } }

        /// <summary>Manager owning the root of this tree, or null when the widget is detached.</summary>
        public UiManager Manager {
            get {
                Widget w = this;
                while (w._parent != null) w = w._parent;
                RootWidget root = w as RootWidget;
                return root != null ? root.Owner : null;
            }
        }

        /// <summary>Rectangle in the root's coordinate space (used for drawing and hit tests).</summary>
        public Rectangle AbsoluteBounds {
            get {
                Rectangle r = Bounds;
                // Each ancestor's offset is added, the root's included. A child at (5,5) inside a
                // parent at (100,40) lands at (105,45).
                for (Widget w = _parent; w != null; w = w._parent) { r.X += w.Bounds.X; r.Y += w.Bounds.Y; }
                return r;
            }
        }

        public bool HasFocus { get { UiManager m = Manager; return m != null && m.Focus == this; } }
        public bool IsHovered { get { UiManager m = Manager; return m != null && m.Hover == this; } }
        public bool IsPressed { get { UiManager m = Manager; return m != null && m.Capture == this; } }

        /// <summary>True when this widget and every ancestor are visible.</summary>
        public bool IsShown {
            get {
                for (Widget w = this; w != null; w = w._parent) if (!w.Visible) return false;
                return true;
            }
        }

        /// <summary>True when this widget and every ancestor are enabled.</summary>
        public bool IsEnabledInTree {
            get {
                for (Widget w = this; w != null; w = w._parent) if (!w.Enabled) return false;
                return true;
            }
        }

        public T Add<T>(T child) where T : Widget {
            if (child == null) throw new ArgumentNullException("child");
            // A moved widget is removed from its old parent first, so the old manager forgets it.
            // Re-adding a widget to the same parent moves it to the end, in front of its siblings.
            if (child._parent != null) child._parent.Remove(child);
            child._parent = this;
            _children.Add(child);
            return child;
        }

        public void Remove(Widget child) {
            // Forget runs before _parent is cleared, because Manager finds the root by walking
            // _parent. Once the child is detached, Manager would return null.
            if (_children.Remove(child)) { Manager?.Forget(child); child._parent = null; }
        }

        public void Clear() {
            foreach (Widget c in _children.ToArray()) Remove(c);
        }

        /// <summary>Deepest visible widget under a point in root coordinates, or null when nothing here covers it.</summary>
        public Widget HitTest(int x, int y) {
            // A hidden widget hides its whole subtree. A child is only hit where it also lies
            // inside every ancestor.
            if (!Visible || !AbsoluteBounds.Contains(x, y)) return null;
            // The last child is drawn last and sits on top, so it is tested first.
            for (int i = _children.Count - 1; i >= 0; i--) {
                Widget hit = _children[i].HitTest(x, y);
                if (hit != null) return hit;
            }
            // A non-opaque widget returns null, so the parent's loop goes on to the siblings
            // behind it.
            return Opaque ? this : null;
        }

        internal void CollectFocusable(List<Widget> into) {
            if (!Visible || !Enabled) return;
            if (Focusable) into.Add(this);
            foreach (Widget c in _children) c.CollectFocusable(into);
        }

        internal void Tick() {
            // The conditions are re-evaluated on every tick and overwrite any value set directly.
            if (VisibleWhen != null) Visible = VisibleWhen();
            if (EnabledWhen != null) Enabled = EnabledWhen();
            // A hidden widget's children are not ticked, so their own VisibleWhen is not
            // re-evaluated until this widget shows again.
            if (!Visible) return;
            Update();
            // The list is copied so that a child's Tick or Update can add or remove children
            // without breaking the loop.
            foreach (Widget c in _children.ToArray()) c.Tick();
        }

        public void DrawTree() {
            if (!Visible) return;
            Draw();
            if (_children.Count > 0) {
                bool clip = ClipChildren;
                // Children are clipped to this widget's bounds, intersected with any enclosing
                // clip. This widget's own Draw ran before the push and is not clipped by it.
                if (clip) UiDraw.PushClip(AbsoluteBounds);
                foreach (Widget c in _children) c.DrawTree();
                if (clip) UiDraw.PopClip();
            }
        }

        protected virtual bool ClipChildren { get { return false; } }
        protected virtual void Update() {}
        protected virtual void Draw() {}

        public virtual void HandleMouseDown(int x, int y, int button) {}
        public virtual void HandleMouseMove(int x, int y) {}
        public virtual void HandleMouseUp(int x, int y, int button) {}
        /// <summary>Mouse wheel over this widget. Return true to stop bubbling.</summary>
        public virtual bool HandleWheel(int x, int y, int delta) { return false; }
        /// <summary>Keyboard routed to the focused widget before the dialog's default handling. Return true to consume the key.</summary>
        public virtual bool HandleKey(KeyEvent key) { return false; }
        /// <summary>Typed characters routed to the focused widget when AcceptsText is true.</summary>
        public virtual void HandleText(string text) {}
        public virtual void HandleFocusGained() {}
        public virtual void HandleFocusLost() {}

        protected SDL.SDL_Color TextColor { get { return IsEnabledInTree ? UiTheme.Current.Text : UiTheme.Current.Disabled; } }

        /// <summary>Invisible widget that owns the tree below the manager. Draws nothing and is never hit itself.</summary>
        internal sealed class RootWidget : Widget {
            public UiManager Owner;
            public RootWidget() { Opaque = false; }
        }
    }
}
