namespace ELVIRO;

/// <summary>
/// Back-and-forth motion that bounces between two speeds: it starts at zero and adds the
/// same amount each step, and changes direction when its speed passes a maximum.
/// </summary>
public class Oscillator : IOscillator
{
    private float _vel;
    private float _acc;
    private readonly float _max;

    /// <summary>Creates an oscillator that bounces between -<paramref name="maxSpeed"/> and +<paramref name="maxSpeed"/>, <paramref name="acceleration"/> per step.</summary>
    public Oscillator(float acceleration, float maxSpeed)
    {
        _acc = acceleration;
        _max = maxSpeed;
    }

    /// <summary>The current speed; each call adds one more step to it.</summary>
    public float Next()
    {
        _vel += _acc;

        // Checked after the step, so the speed peaks one step past the maximum: acceleration 1,
        // max 3 gives 1, 2, 3, 4, 3, 2, and so on.
        if (Math.Abs(_vel) > _max)
            _acc = -_acc;

        return _vel;
    }
}
