using System.Drawing;
using System.Globalization;
using SDL2;

namespace ELVIRO.UI;

/// <summary>Text box with -/+ buttons, clamped to [Min, Max] and rounded to Decimals. Submit or focus loss
/// parses the text and reverts to the last good value when it can't; Up/Down arrows, the wheel and the
/// buttons nudge by Step.</summary>
public class NumberBox : Widget
{
    private readonly TextBox _field;
    private readonly Button _down, _up;
    public double Step = 1.0;
    private double _value, _min, _max = 1000000.0;
    public Action<NumberBox>? ValueChanged;
    private int _decimals;                            // 0 = integer

    public NumberBox()
    {
        _field = Add(new TextBox());
        _field.CharFilter = c => char.IsDigit(c) || c == '-' || c == '.';
        _field.Submitted = _ => Commit();
        _field.Blurred = _ => Commit();
        _down = Add(new Button("-", () => Nudge(-1)));
        _up = Add(new Button("+", () => Nudge(1)));
        Bounds.Height = UiTheme.Current.ControlHeight;
        ShowValue();
    }
    /// <summary>
    /// Reassigning Value re-clamps and redraws under the new bound without notifying.
    /// </summary>
    public double Min { get => _min; set { _min = value; Value = _value; } }
    public double Max { get => _max; set { _max = value; Value = _value; } }
    /// <summary>
    /// Negative digits would throw in Math.Round, so they are floored at 0.
    /// </summary>
    public int Decimals { get => _decimals; set { _decimals = Math.Max(0, value); Value = _value; } }
    public double Value
    {
        get => _value;
        set
        {
            // Round to the displayed resolution so the value can never outgrow its own text, and so the
            // ValueChanged compare judges edits on the same yardstick ShowValue renders with.
            _value = Math.Round(Math.Max(_min, Math.Min(_max, value)), _decimals);
            ShowValue();
        }
    }

    /// <summary>The value rounded to the nearest integer.</summary>
    public int IntValue => (int)Math.Round(_value);
    private void ShowValue() => _field.Text = _value.ToString("F" + _decimals, CultureInfo.InvariantCulture);
    private void Set(double value, bool notify)
    {
        double old = _value; Value = value;
        // Compare after clamping and rounding, so a nudge already at Max, or an edit that rounds
        // back to the same value, raises no ValueChanged.
        if (notify && old != _value) ValueChanged?.Invoke(this);
    }
    private void Commit()
    {
        if (double.TryParse(_field.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
            Set(v, true);
        else ShowValue();
    }
    /// <summary>
    /// Commit first so half-typed text becomes the base for the step; otherwise the step would
    /// apply to the old value and discard the edit.
    /// </summary>
    private void Nudge(int direction) { Commit(); Set(_value + direction * Step, true); }

    protected override void Update()
    {
        int h = Bounds.Height;
        _down.Bounds = new Rectangle(Bounds.Width - 2 * h + 1, 0, h, h);
        _up.Bounds = new Rectangle(Bounds.Width - h, 0, h, h);
        // Width 100, height 20: down spans 61–80, up 80–99, field 0–61, so neighbours overlap by
        // one pixel.
        _field.Bounds = new Rectangle(0, 0, Bounds.Width - 2 * h + 2, h);
        _field.Enabled = _down.Enabled = _up.Enabled = Enabled;
    }
    public override bool HandleWheel(int x, int y, int delta)
    {
        if (!Enabled) return false;
        // Wheel delta magnitude is ignored, so each event nudges once.
        Nudge(delta > 0 ? 1 : -1);
        return true;
    }
    public override bool HandleKey(KeyEvent key)
    {
        if (!_field.HasFocus) return false;
        if (key.Scancode == SDL.SDL_Scancode.SDL_SCANCODE_UP) { Nudge(1); return true; }
        if (key.Scancode == SDL.SDL_Scancode.SDL_SCANCODE_DOWN) { Nudge(-1); return true; }
        return false;
    }
}
