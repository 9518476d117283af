using System;
using System.Drawing;
using SDL2;

namespace ELVIRO.UI;

/// <summary>
/// A push button. Press it by clicking it, or, while it has the keyboard focus, Enter or Space.
/// </summary>
public class Button : Widget
{
    /// <summary>
    /// Called when the button is released over it with the left mouse button, or pressed with a key.
    /// </summary>
    public Action Click;

    /// <summary>
    /// If set, the button is drawn as "on" (lit) while this returns true. A form uses it to light
    /// the button that is the current mode.
    /// </summary>
    public Func<bool> ActiveWhen;

    /// <summary>
    /// True while the button is drawn as "on".
    /// </summary>
    public bool Active;

    public string Text = string.Empty;

    public Button()
    {
    }

    public Button(string text, Action click)
    {
        Text = text;
        Click = click;
    }

    /// <summary>
    /// Sizes the button to its text (and the padding given): use after setting Text.
    /// </summary>
    public void FitText(int padding = 20)
    {
        Bounds.Width = UiDraw.TextWidth(Text) + padding;

        if (Bounds.Height == 0)
        {
            Bounds.Height = UiTheme.Current.ControlHeight;
        }
    }

    protected override void Update()
    {
        if (ActiveWhen != null)
        {
            Active = ActiveWhen();
        }
    }

    protected override void Draw()
    {
        UiTheme theme = UiTheme.Current;

        bool enabled = IsEnabledInTree;

        SDL.SDL_Color back = !enabled ? theme.ButtonBack
            : IsPressed && IsHovered ? theme.ButtonDown
            : Active ? theme.ButtonOn
            : IsHovered ? theme.ButtonHover
            : theme.ButtonBack;

        Rectangle bounds = AbsoluteBounds;

        UiDraw.Fill(bounds, back);
        UiDraw.Outline(bounds, HasFocus ? theme.Accent : theme.Line);
        UiDraw.TextCentered(Text, bounds, enabled ? theme.Text : theme.Disabled);
    }

    public override void HandleMouseUp(int x, int y, int button)
    {
        if (button == SDL.SDL_BUTTON_LEFT && IsEnabledInTree && AbsoluteBounds.Contains(x, y))
        {
            Click?.Invoke();
        }
    }

    public override bool HandleKey(KeyEvent key)
    {
        bool fire = key.Scancode == SDL.SDL_Scancode.SDL_SCANCODE_SPACE
                 || key.Scancode == SDL.SDL_Scancode.SDL_SCANCODE_RETURN
                 || key.Scancode == SDL.SDL_Scancode.SDL_SCANCODE_KP_ENTER;

        if (HasFocus && IsEnabledInTree && fire && !key.Repeat)
        {
            Click?.Invoke();

            return true;
        }

        return false;
    }
}
