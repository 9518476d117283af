using System;
using System.Diagnostics;
using ELVIRO.Interfaces;

namespace ELVIRO;

/// <summary>
/// Frame animator
/// </summary>
public class FrameAnimator : IFrameAnimator
{
    /// <summary>
    /// Null whenever the delay is zero or negative. TimeForNextFrame is then always false, so
    /// Update never advances.
    /// </summary>
    private Stopwatch _animationTimer;

    private int _startFrame;
    private int _endFrame;

    /// <summary>
    /// The current frame being animated.
    /// </summary>
    public int CurrentFrame { get; private set; }

    /// <summary>
    /// The delay between frames in milliseconds.
    /// </summary>
    public int AnimationDelay { get; private set; }

    /// <summary>
    /// Tells if the animation need to be updated.
    /// </summary>
    public bool TimeForNextFrame => _animationTimer != null && _animationTimer.ElapsedMilliseconds > AnimationDelay;

    /// <summary>
    /// Tells if the animation loop is enabled or not.
    /// </summary>
    public bool Loop { get; set; }

    /// <summary>
    /// Default constructor.
    /// </summary>
    public FrameAnimator()
    {
        CurrentFrame = 0;
    }

    /// <summary>
    /// Frame animator cycling through a range of frames.
    /// </summary>
    /// <param name="start">The starting frame.</param>
    /// <param name="end">The ending frame.</param>
    /// <param name="delay">The delay between frames in milliseconds.</param>
    public FrameAnimator(int start, int end, int delay)
        : this()
    {
        // this() has already set CurrentFrame to 0, so it is moved only if 0 lies outside the
        // range. With 5..8 it becomes 5; with -2..3 it stays 0.
        SetFrameRange(start, end);
        SetAnimationDelay(delay);
    }

    /// <summary>
    /// Set the frame range for animation cycling.
    /// </summary>
    /// <param name="startFrame">The starting frame for this animation.</param>
    /// <param name="endFrame">The ending frame for this animation.</param>
    public void SetFrameRange(int startFrame, int endFrame)
    {
        // This is checked against the new bounds before they are stored. The frame is kept when it
        // still fits the new range and snapped to the new start otherwise.
        if (CurrentFrame < startFrame || CurrentFrame > endFrame)
            CurrentFrame = startFrame;

        _startFrame = startFrame;
        _endFrame = endFrame;
    }

    /// <summary>
    /// Get the start and end frames for animation cycling.
    /// </summary>
    /// <returns>The start and end frames for this animation.</returns>
    public (int StartFrame, int EndFrame) GetFrameRange()
    {
        return (_startFrame, _endFrame);
    }

    /// <summary>
    /// Set the delay between animations in milliseconds.
    /// </summary>
    /// <param name="animationDelay">The delay between animations in milliseconds.</param>
    public void SetAnimationDelay(int animationDelay)
    {
        AnimationDelay = animationDelay;
        if (AnimationDelay <= 0)
        {
            _animationTimer = null;
        }
        else
        {
            // A fresh stopwatch is started on every call, so changing the delay also restarts the
            // wait for the next frame.
            _animationTimer = new Stopwatch();
            _animationTimer.Start();
        }
    }

    /// <summary>
    /// Update animation according to animation delay.  The Loop property governs
    /// whether the animation starts over when the end frame is passed or stays on it.
    /// </summary>
    /// <returns><c>false</c> when the end frame was passed in this update, <c>true</c> otherwise.</returns>
    public bool Update()
    {
        var endNotPassed = true;
        // The comparison is strict: with a 100 ms delay, 101 ms must have elapsed.
        if (TimeForNextFrame)
        {
            // At most one frame per call, however long the wait: with a 100 ms delay and 350 ms
            // elapsed, it still moves one frame and restarts the timer.
            CurrentFrame++;

            // Reset, or if we are not looping, set to the ending frame.
            if (CurrentFrame > _endFrame)
            {
                // Range 2..4 with Loop gives 2,3,4,2. Without Loop it stays on 4, and every later
                // tick steps past it again and returns false.
                CurrentFrame = Loop ? _startFrame : _endFrame;
                endNotPassed = false;
            }

            // Reset timer.
            _animationTimer.Restart();
        }

        return endNotPassed;
    }

    /// <summary>
    /// Set the current frame for this animation.  If the frame is out of range, an exception is thrown.
    /// </summary>
    /// <param name="frame">The frame to set as the current frame.</param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if the frame is out of range.</exception>
    public void SetCurrentFrame(int frame)
    {
        // Checked against the current range, so set the range first.
        if (frame < _startFrame || frame > _endFrame)
            throw new ArgumentOutOfRangeException(nameof(frame), frame,
                $"Frame {frame} is outside the bounds from {_startFrame} to {_endFrame}");

        CurrentFrame = frame;
    }

    /// <summary>
    /// Restart the animation from the first frame.
    /// </summary>
    public void Restart()
    {
        CurrentFrame = _startFrame;
        // The timer is null when the delay is zero or negative.
        _animationTimer?.Restart();
    }
}
