using System;

namespace ELVIRO;

/// <summary>
/// A sprite that holds it's location as floats (not pixel positions).<br />
/// This allows the sprite to be positioned more accurately over time as needed.<br />
/// The sprite has a direction (of radians) and a velocity indicating distance moved per game loop call.
/// </summary>
public class WayPointSprite : SpriteBase, Interfaces.IWayPointSprite
{
    /// <summary>
    /// Fractional positions accumulate: at velocity 0.3, the drawn position moves one pixel every
    /// few steps instead of each step rounding to no move.
    /// </summary>
    private float _locationX;
    /// <summary>
    /// Direction 0 moves right and π/2 moves up, since y is negated for screen coordinates:
    /// velocity 2 at π/2 gives XDir ≈ 0 and YDir -2.
    /// </summary>
    private float _locationY;

    // ReSharper disable once InconsistentNaming
    /// <summary>Returns the X location of the sprite (unrounded).</summary>
    public float LocationX => _locationX;

    // ReSharper disable once InconsistentNaming
    /// <summary>Returns the Y location of the sprite (unrounded).</summary>
    public float LocationY => _locationY;

    /// <summary>Returns or sets the current direction of the sprite.</summary>
    public double CurrentDirection { get; set; }

    /// <summary>Returns the calculated horizontal movement per game loop step.</summary>
    public float XDir => (float)Math.Cos(CurrentDirection) * Velocity;

    /// <summary>Returns the calculated vertical movement per game loop step</summary>
    public float YDir => (float)-Math.Sin(CurrentDirection) * Velocity;

    /// <summary>Returns or sets the velocity of movement per game loop step.</summary>
    public float Velocity { get; set; }
    /// <summary>
    ///   Creates a new instance of Sprite.
    /// </summary>
    /// <param name="renderer">SDL2 <c>renderer</c>SDL2 renderer handle.</param>
    /// <param name="width">Width of the target texture</param>
    /// <param name="height">Height of the target texture</param>
    public WayPointSprite(IntPtr renderer, int width, int height) : base(renderer, width, height)
    {
    }

    /// <summary>Constructor that allows multi-sprites to be used.</summary>
    /// <param name="renderer">SDL2 <c>renderer</c>SDL2 renderer handle.</param>
    /// <param name="sharedTextures">A list of (shared) <c>SDL2</c> <c>texture</c>s this sprite will use.</param>
    /// <param name="width">The width of the target texture.</param>
    /// <param name="height">The height of the target texture.</param>
    public WayPointSprite(IntPtr renderer, IntPtr[] sharedTextures, int width, int height)
        : base(renderer, sharedTextures, width, height)
    {
    }

    /// <summary>
    /// Moves the sprite to the specified position.
    /// </summary>
    /// <param name="x">Horizontal coordinate to move the sprite to.</param>
    /// <param name="y">The vertical coordinate to move the sprite to.</param>
    public override void Move(int x, int y)
    {
        // Keeps the float location in step with the integer one, so later float moves start from
        // this point.
        _locationX = x;
        _locationY = y;
        base.Move(x, y);
    }

    /// <summary>
    /// A more precise way to set the locations of the sprite.<br/> As well as set the integer locations on the sprite.
    /// </summary>
    public void SetLocation(float x, float y)
    {
        _locationX = x;
        _locationY = y;
        // Halves round up: 2.5 draws at 3, and -2.5 at -2.
        base.Move((int)Math.Floor(x + 0.5f), (int)Math.Floor(y + 0.5f));
    }

    /// <summary>Sets the direction of movement.</summary>
    /// <param name="dirRadians">Direction in radians.</param>
    public void SetDirection(float dirRadians)
    {

        CurrentDirection = dirRadians;
    }

    /// <summary>Sets the direction of movement.</summary>
    /// <param name="radians">Direction in radians.</param>
    /// <param name="immediateTurn">Whether to limit the turning speed or not.</param>
    public void SetDirection(double radians, bool immediateTurn)
    {

        CurrentDirection = radians;
    }
}
