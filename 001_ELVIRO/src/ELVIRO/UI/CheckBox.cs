/*
 * A two-state widget with a caption: a left click released inside its bounds, or Space while it
 * has focus and is enabled, flips Checked and then calls Changed with the box itself. Draw renders
 * a 16-pixel square centred vertically in the bounds, with the caption to its right.
 */
using System;
using System.Drawing;
using SDL2;

namespace ELVIRO.UI;

/// <summary>
/// A check box with a caption.
/// </summary>
public class CheckBox : Widget
{
    public bool Checked;

    /// <summary>
    /// Called when the box is switched, whether by the mouse or by space.
    /// </summary>
    public Action<CheckBox> Changed;

    public string Text = string.Empty;

    public CheckBox()
    {
        Focusable = true;
    }

    /// <summary>
    /// Checked is flipped before Changed is called, so the handler reads the new value.
    /// </summary>
    private void Toggle()
    {
        Checked = !Checked;
        Changed?.Invoke(this);
    }

    protected override void Draw()
    {
        UiTheme theme = UiTheme.Current;
        Rectangle bounds = AbsoluteBounds;

        int box = 16;

        var check = new Rectangle(bounds.X, bounds.Y + (bounds.Height - box) / 2, box, box);

        bool enabled = IsEnabledInTree;

        UiDraw.Fill(check, theme.Dark);
        UiDraw.Outline(check, HasFocus ? theme.Accent : (IsHovered && enabled ? theme.Text : theme.Dim));

        if (Checked)
        {
            // The mark is inset 3 pixels per side, a 10 by 10 fill inside the 16-pixel box.
            UiDraw.Fill(new Rectangle(check.X + 3, check.Y + 3, box - 6, box - 6), enabled ? theme.Text : theme.Disabled);
        }

        UiDraw.Text(Text, bounds.X + box + 8, bounds.Y + (bounds.Height - UiDraw.TextHeight()) / 2, enabled ? theme.Text : theme.Disabled);
    }

    public override void HandleMouseUp(int x, int y, int button)
    {
        if (button == SDL.SDL_BUTTON_LEFT && IsEnabledInTree && AbsoluteBounds.Contains(x, y))
        {
            Toggle();
        }
    }

    public override bool HandleKey(KeyEvent key)
    {
        // Key repeats are ignored, so holding Space toggles the box only once.
        if (HasFocus && IsEnabledInTree && !key.Repeat && key.Scancode == SDL.SDL_Scancode.SDL_SCANCODE_SPACE)
        {
            Toggle();

            return true;
        }

        return false;
    }
}
