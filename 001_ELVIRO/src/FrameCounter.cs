using System.Buffers.Text;
using System.Diagnostics;
using SDL2;
using static SDL2.SDL;
using ELVIRO.Interfaces;

namespace ELVIRO;

public class FrameCounter : IFrameCounter
{
    // Counted here and published when the second is up.
    int _frameCounter;
    int _calcFPS;

    readonly Stopwatch sw;

    public int FPS
    {
        get
        {
            return _calcFPS;
        }
    }

    public FrameCounter()
    {
        sw = new Stopwatch();
        sw.Start();
    }

    public void CountFrame()
    {
        // Stopwatch.Frequency is ticks per second, so this fires on the first frame after a full
        // second, and that frame counts toward the new second. FPS reads 0 until then.
        if (sw.ElapsedTicks >= Stopwatch.Frequency) // more or less 1 second (1000ms)
        {
            sw.Restart();
            _calcFPS = _frameCounter;
            _frameCounter = 0;
        }

        _frameCounter++;
    }
}
