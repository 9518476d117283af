using System;
using System.Collections.Generic;
using ELVIRO.Interfaces;

namespace ELVIRO;

/// <summary>
/// Manager for animations.
/// </summary>
public class AnimationManager : IAnimationManager
{
    /// <summary>
    /// Animators are only ever appended, never removed, so an index that passed SetAnimator stays
    /// valid.
    /// </summary>
    private readonly List<FrameAnimator> _animators = [];
    /// <summary>
    /// Starts at 0, so the first animator added is current until SetAnimator picks another.
    /// </summary>
    private int _currentAnimatorIndex;

    /// <summary>
    /// Add a new animation to the manager.
    /// </summary>
    /// <param name="animator">Object to be added.</param>
    public void AddAnimation(FrameAnimator animator)
    {
        _animators.Add(animator);
    }

    /// <summary>
    /// Set the animator at the given index as the current animator.  If the index is out of range, an exception is thrown.
    /// </summary>
    /// <param name="index">Index of the animation to be set.</param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if the index is out of range.</exception>
    public void SetAnimator(int index)
    {
        if (index < 0 || index >= _animators.Count)
            throw new ArgumentOutOfRangeException(nameof(index), "Animator index is out of range.");

        _currentAnimatorIndex = index;
    }

    /// <summary>
    /// Restart the current animator.
    /// </summary>
    public void RestartAnimation()
    {
        GetCurrentAnimator()?.Restart();
    }

    /// <summary>
    /// Update the current animator if it exists.
    /// </summary>
    /// <returns>The result of the current animator's update, or <c>false</c> when there is none.</returns>
    public bool Update()
    {
        // With no animators this returns false, the same value an animator gives when it passes
        // its end frame.
        return GetCurrentAnimator()?.Update() ?? false;
    }

    /// <summary>
    /// Get the current animator if it exists.
    /// </summary>
    /// <returns>Current animator or null.</returns>
    public FrameAnimator GetCurrentAnimator()
    {
        // The index is valid whenever the list is non-empty, so only the empty case needs the null
        // result.
        return _animators.Count > 0
            ? _animators[_currentAnimatorIndex]
            : null;
    }
}
