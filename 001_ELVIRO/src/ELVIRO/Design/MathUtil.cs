namespace ELVIRO;

/// <summary>
/// Small math helpers: clamping, interpolation and the axis-aligned box overlap test.
/// All of them are pure (no SDL handles are touched).
/// </summary>
public static class MathUtil
{
    /// <summary>
    /// Returns the value that is closest to <paramref name="value"/>, but is in the range
    /// <paramref name="min"/> to <paramref name="max"/> range.<br />
    /// i.e. (Clamp(15, 0, 100) == 15), and Clamp(-1, 0, 100) == 0), Clamp(102, 0, 100) == 100).
    /// </summary>
    public static int Clamp(int value, int min, int max)
    {
        if (min > max)
            throw new ArgumentException($"min ({min}) is greater than max ({max}).");

        if (value < min)
            return min;

        if (value > max)
            return max;

        return value;
    }

    /// <summary>
    /// Returns the value that is closest to <paramref name="value"/>, but is in the range
    /// <paramref name="min"/> to <paramref name="max"/> range.<br />
    /// i.e. (Clamp(15f, 0f, 100f) == 15f), and Clamp(-1f, 0f, 100f) == 0f), Clamp(102f, 0f, 100f) == 100).
    /// </summary>
    public static float Clamp(float value, float min, float max)
    {
        if (min > max)
            throw new ArgumentException($"min ({min}) is greater than max ({max}).");

        if (value < min)
            return min;

        if (value > max)
            return max;

        return value;
    }

    /// <summary>Clamps <paramref name="value"/> to the range [<c>0</c>, <c>1</c>].</summary>
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);

    /// <summary>Linear interpolation: <c>a</c> at <c>t = 0</c>, <c>b</c> at <c>t = 1</c> (extrapolates outside 0..1).</summary>
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>Inverse of <see cref="Lerp"/>: where <paramref name="value"/> sits between <paramref name="a"/> and <paramref name="b"/>, clamped to 0..1.</summary>
    public static float InverseLerp(float a, float b, float value) =>
        a == b ? 0f : Clamp01((value - a) / (b - a));

    /// <summary>
    /// Returns <paramref name="value"/> moved toward <paramref name="target"/> by at most <paramref name="maxDelta"/>,
    /// never overshooting it.
    /// </summary>
    public static float MoveToward(float value, float target, float maxDelta)
    {
        if (maxDelta < 0f)
            throw new ArgumentOutOfRangeException(nameof(maxDelta), maxDelta, "The step cannot be negative.");

        if (Math.Abs(target - value) <= maxDelta)
            return target;

        return value + Math.Sign(target - value) * maxDelta;
    }

    /// <summary>
    /// Returns whether the box at (<paramref name="ax"/>, <paramref name="ay"/>) sized <paramref name="aw"/> × <paramref name="ah"/>
    /// overlaps the box at (<paramref name="bx"/>, <paramref name="by"/>) sized <paramref name="bw"/> × <paramref name="bh"/>.
    /// Touching edges don't count, and a box with no size overlaps nothing.
    /// </summary>
    public static bool Overlap(float ax, float ay, float aw, float ah,
                               float bx, float by, float bw, float bh) =>
        aw > 0f && ah > 0f && bw > 0f && bh > 0f &&
        ax < bx + bw && bx < ax + aw &&
        ay < by + bh && by < ay + ah;
}
