using System;

namespace LastLaunch
{
    /// <summary>A time in ticks, fixed or a range to pick from; both ends are at least one
    /// tick.</summary>
    public readonly struct Timing
    {
        public readonly int Min;
        public readonly int Max;

        public Timing(int min, int max)
        {
            Min = Math.Max(1, Math.Min(min, max));
            Max = Math.Max(1, Math.Max(min, max));
        }

        /// <summary>A tick count from Min to Max, both included.</summary>
        public int Next(Random random) => Min < Max ? random.Next(Min, Max + 1) : Min;
    }
}
