/*
 * Wraps the shared Renderer and the current theme's fonts for rectangles, lines, text placement
 * and measuring, word wrap and clipping. Without a font, text draws nothing and measures zero
 * wide, and TextHeight falls back to 15 or 12. PushClip and PopClip must be paired: each pushed
 * clip is intersected with the one beneath it, and popping the last clip restores the full logical
 * screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SDL2;

namespace ELVIRO.UI {
    /// <summary>
    /// Drawing helpers for the UI. Coordinates are in logical pixels.
    /// </summary>
    public static class UiDraw {
        static UiTheme Theme { get { return UiTheme.Current; } }

        public static void Fill(Rectangle r, SDL.SDL_Color color) {
            // Zero or negative sizes draw nothing.
            if (r.Width <= 0 || r.Height <= 0) return;
            Renderer.Instance.FillRect(r.X, r.Y, r.Width, r.Height, color);
        }

        public static void Outline(Rectangle r, SDL.SDL_Color color, int thickness = 1) {
            // Each extra thickness step draws a rectangle one pixel further inward, stopping once
            // it would collapse.
            for (int i = 0; i < thickness && r.Width - 2 * i > 0 && r.Height - 2 * i > 0; i++)
                Renderer.Instance.DrawRect(r.X + i, r.Y + i, r.Width - 2 * i, r.Height - 2 * i, color);
        }

        public static void Line(int x1, int y1, int x2, int y2, SDL.SDL_Color color) {
            Renderer.Instance.DrawLine(x1, y1, x2, y2, color);
        }

        public static TtfFont FontOf(bool small) { return small ? Theme.SmallFont : Theme.Font; }

        public static void Text(string text, int x, int y, SDL.SDL_Color color, bool small = false) {
            TtfFont font = FontOf(small);
            if (font != null) font.DrawText(text, x, y, color);
        }

        public static void TextRight(string text, int x, int y, SDL.SDL_Color color, bool small = false) {
            // The text ends at x.
            Text(text, x - TextWidth(text, small), y, color, small);
        }

        public static void TextCentered(string text, Rectangle r, SDL.SDL_Color color, bool small = false) {
            // The text is centered on both axes; wider text starts left of r.
            Text(text, r.X + (r.Width - TextWidth(text, small)) / 2, r.Y + (r.Height - TextHeight(small)) / 2, color, small);
        }

        public static void TextLeft(string text, Rectangle r, int indent, SDL.SDL_Color color, bool small = false) {
            Text(text, r.X + indent, r.Y + (r.Height - TextHeight(small)) / 2, color, small);
        }

        public static int TextWidth(string text, bool small = false) {
            TtfFont font = FontOf(small);
            return font == null || string.IsNullOrEmpty(text) ? 0 : font.GetTextSize(text).Item1;
        }

        public static int TextHeight(bool small = false) {
            TtfFont font = FontOf(small);
            return font != null ? font.FontHeight : (small ? 12 : 15);
        }

        /// <summary>Splits text into lines that fit maxWidth.</summary>
        public static List<string> Wrap(string text, int maxWidth, bool small = false) {
            var lines = new List<string>();
            // Carriage returns are dropped, and each line feed starts a paragraph that adds at
            // least one line, even a blank one.
            foreach (string paragraph in (text ?? string.Empty).Replace("\r", string.Empty).Split('\n')) {
                string current = string.Empty;
                foreach (string word in paragraph.Split(' ')) {
                    string candidate = current.Length == 0 ? word : current + " " + word;
                    // A word joins a non-empty line only if the result fits. A word wider than
                    // maxWidth still gets a line of its own, unbroken.
                    if (current.Length > 0 && TextWidth(candidate, small) > maxWidth) { lines.Add(current); current = word; }
                    else current = candidate;
                }
                lines.Add(current);
            }
            return lines;
        }

        static readonly Stack<Rectangle> Clips = new Stack<Rectangle>();

        public static void PushClip(Rectangle r) {
            // Rectangle.Intersect returns an empty rectangle when the two don't overlap, which
            // gives a zero-size clip.
            Rectangle clip = Clips.Count > 0 ? Rectangle.Intersect(Clips.Peek(), r) : r;
            Clips.Push(clip);
            Apply(clip);
        }

        public static void PopClip() {
            if (Clips.Count > 0) Clips.Pop();
            // Popping an empty stack is harmless and clips to the full logical screen.
            Apply(Clips.Count > 0 ? Clips.Peek() : new Rectangle(0, 0, Renderer.Instance.LogicalWidth, Renderer.Instance.LogicalHeight));
        }

        /// <summary>
        /// After clearing, PopClip applies the full logical screen.
        /// </summary>
        public static void ResetClip() { Clips.Clear(); PopClip(); }

        static void Apply(Rectangle r) {
            // Negative sizes are clamped to 0 before being passed to SDL.
            SDL.SDL_Rect rect = new SDL.SDL_Rect { x = r.X, y = r.Y, w = Math.Max(0, r.Width), h = Math.Max(0, r.Height) };
            SDL.SDL_RenderSetClipRect(Renderer.Instance.SDLRenderer, ref rect);
        }
    }
}
