using System;

namespace ELVIRO.Graphics3D
{
    /// <summary>
    /// A first person camera placed somewhere in the 3d world with a direction to look in. Pass
    /// <see cref="ViewMatrix"/> and <see cref="ProjectionMatrix"/> when making the draw call.
    /// <para/>
    /// It works off world space as given, always y being up and looking down the negative z axis
    /// when untouched.
    /// </summary>
    public sealed class Camera3D
    {
        private float _pitch;

        // pitch is kept just short of straight up and straight down so the the forward direction
        // never becomes parallel with the world up vector. When that happens the look at matrix
        // has no stable way to work out its own sideways (x) axis and the view jumps around.
        //
        private const float MaxPitch = 1.553f;   // about 89 degrees

        /// <summary>
        /// With Yaw and Pitch at 0, the camera sits at (0, 0, 5) looking down -z, straight at the
        /// origin.
        /// </summary>
        public Camera3D()
        {
            Position = new Vec3(0f, 0f, 5f);
            FieldOfView = 60f;
            Near = 0.1f;
            Far = 200f;
        }

        /// <summary>
        /// Where the camera sits in the world.
        /// </summary>
        /// <value>The camera position.</value>
        public Vec3 Position { get; set; }

        /// <summary>
        /// Horizontal look angle in radians. Turning towards the right is a positive amount.
        /// </summary>
        /// <value>The yaw angle in radians.</value>
        public float Yaw { get; set; }

        /// <summary>
        /// Vertical look angle in radians. Looking up above the horizon is a positive amount;
        /// it is clamped so it can go no further than straight up but can't flip past that.
        /// </summary>
        /// <value>The pitch angle in radians.</value>
        public float Pitch
        {
            get => _pitch;
            // Every write is clamped, so setting 2.0 stores 1.553.
            set => _pitch = Math.Max(-MaxPitch, Math.Min(MaxPitch, value));
        }

        /// <summary>
        /// The vertical field of view in degrees. Wider values show more of the world at the cost
        /// of distant things appearing smaller; 60 to 90 is the usual range for a first person view.
        /// </summary>
        /// <value>The vertical field of view in degrees.</value>
        public float FieldOfView { get; set; }

        /// <summary>
        /// The closest distance from the camera that gets drawn. Nothing between 0 and this
        /// distance is visible.
        /// </summary>
        /// <value>The near clipping distance.</value>
        public float Near { get; set; }

        /// <summary>
        /// The farthest distance from the camera that gets drawn. Things beyond this are cut off.
        /// </summary>
        /// <value>The far clipping distance.</value>
        public float Far { get; set; }

        /// <summary>
        /// The direction the camera is pointing, as a unit vector.
        /// </summary>
        /// <value>The forward direction unit vector.</value>
        public Vec3 Forward
        {
            get
            {
                float cosPitch = (float)Math.Cos(_pitch);
                // The length is always 1, since cos²p(sin²y + cos²y) + sin²p = 1. Yaw 0 gives (0,
                // 0, -1) and yaw π/2 gives (1, 0, 0), which is how a positive yaw turns right.
                return new Vec3
                (
                    (float)Math.Sin(Yaw) * cosPitch,
                    (float)Math.Sin(_pitch),
                    -(float)Math.Cos(Yaw) * cosPitch
                );
            }
        }

        // The direction to the camera's own "right" as though the head were level, which is always
        // flat on the ground regardless of how far up or down the camera is looking. This is the
        // direction used to move the player when the player strafes.
        //
        // This is derived from 'Yaw' with no 'Pitch' factor at all, kept flat. The cross product of
        // what's in front and up would lean with the pitch and walking to the right would quietly
        // gain an upward (or downward) component while they look there.
        //
        public Vec3 Right
        {
            get
            {
                // At yaw 0 this is (1, 0, 0). Its dot product with Forward is sin·cos - cos·sin =
                // 0, so it stays at right angles to the view at any pitch.
                return new Vec3((float)Math.Cos(Yaw), 0f, (float)Math.Sin(Yaw));
            }
        }

        /// <summary>
        /// A matrix describing the world coordinate system relative to this camera.
        /// </summary>
        /// <value>The view matrix.</value>
        public Mat4 ViewMatrix
        {
            get
            {
                // The target is one unit along Forward, so only the direction matters; the pitch
                // clamp keeps that direction off Vec3.Up.
                return Mat4.LookAt(Position, Position + Forward, Vec3.Up);
            }
        }

        /// <summary>
        /// A perspective projection matrix built from the field of view and clipping distances.
        /// </summary>
        /// <param name="aspect">Width divided by height.</param>
        /// <returns>The projection matrix.</returns>
        public Mat4 ProjectionMatrix(float aspect)
        {
            // Degrees become radians here: 60 becomes about 1.047.
            return Mat4.Perspective((FieldOfView * (float)Math.PI) / 180f, aspect, Near, Far);
        }

        /// <summary>
        /// Moves the camera along the direction it's currently looking.
        /// </summary>
        /// <param name="distance">How far to move it. Negative values move backwards.</param>
        public void MoveForward(float distance)
        {
            Position += Forward * distance;
        }

        /// <summary>
        /// Moves the camera forwards along the ground, ignoring <see cref="Pitch"/>, so the height
        /// stays the same.
        /// </summary>
        /// <param name="distance">How far to move it. Negative values move backwards.</param>
        public void MoveForwardLevel(float distance)
        {
            // Forward with pitch taken as zero, still unit length, so distance stays in world
            // units whatever the pitch.
            Vec3 levelForward = new Vec3((float)Math.Sin(Yaw), 0f, -(float)Math.Cos(Yaw));
            Position += levelForward * distance;
        }

        /// <summary>
        /// Moves the camera flat to the left or right without changing height or where it's looking.
        /// </summary>
        /// <remarks> This uses the exact same basis as <see cref="Right"/>.</remarks>
        /// <param name="distance">How far to move it. Negative values move to the left.</param>
        public void MoveRight(float distance)
        {
            Position += Right * distance;
        }

        /// <summary>
        /// Moves the camera straight up or down in the world, regardless of pitch. Unlike
        /// <see cref="MoveForward"/> and <see cref="MoveRight"/>, this is always along the world's
        /// up axis rather than the camera's own.
        /// </summary>
        /// <param name="distance">How far to move it. Negative values move down.</param>
        public void MoveUp(float distance)
        {
            Position += Vec3.Up * distance;
        }

        /// <summary>
        /// Turns the camera without moving it; a typical first person look around built up from
        /// mouse movement, which is why the pitch end is clamped and yaw end wraps freely.
        /// </summary>
        /// <param name="deltaYaw">Change in <see cref="Yaw"/>, in radians, positive turning right.</param>
        /// <param name="deltaPitch">Change in <see cref="Pitch"/>, in radians, positive turning up.</param>
        public void Rotate(float deltaYaw, float deltaPitch)
        {
            Yaw += deltaYaw;
            // Assigning through the Pitch setter applies the clamp. Yaw just accumulates without
            // wrapping; sin and cos make any value work.
            Pitch = _pitch + deltaPitch;
        }

        /// <summary>
        /// Turns the camera to look directly at a point, without moving it.
        /// </summary>
        /// <param name="target">The point in world space to face.</param>
        public void LookAt(Vec3 target)
        {
            Vec3 toTarget = target - Position;

            // A target closer than 1e-6 leaves both angles unchanged, because atan2(0, 0) would
            // give no direction.
            if (toTarget.LengthSquared < 1e-12f)
            {
                return;
            }

            // Yaw: the horizontal angle around from (0, 0, -1) towards the target's own x and z.
            Yaw = (float)Math.Atan2(toTarget.X, -toTarget.Z);

            // Pitch: then how much of the remaining forward part is level ground (length sqrt(x^2+z^2))
            // against how steeply it rises, without needing the yaw factored back in.
            Pitch = (float)Math.Atan2(toTarget.Y, Math.Sqrt(toTarget.X * toTarget.X + toTarget.Z * toTarget.Z));
        }

        /// <summary>
        /// Places the camera around a point, so it always keeps facing that point no matter where it
        /// ends up ("orbiting"). Useful for flying over a map rather than walking through one.
        /// </summary>
        /// <param name="target">The point being orbited.</param>
        /// <param name="distance">How far from <paramref name="target"/> to stop.</param>
        /// <param name="yaw">Angle around, in radians.</param>
        /// <param name="pitch">Angle above the same height as the target, in radians, positive being above it.</param>
        public void Orbit(Vec3 target, float distance, float yaw, float pitch)
        {
            // Clamped first so the position lands where LookAt's own pitch can reach, and the
            // camera isn't left directly above or below the target.
            pitch = Math.Max(-MaxPitch, Math.Min(MaxPitch, pitch));

            float cosPitch = (float)Math.Cos(pitch);
            // z uses +cos, the opposite sign from Forward, which puts the camera on the far side
            // of the target. Orbit yaw π/2 places it at +x and leaves Yaw at -π/2, so the orbit
            // yaw isn't the resulting Yaw.
            Vec3 offset = new Vec3
            (
                (float)Math.Sin(yaw) * cosPitch,
                (float)Math.Sin(pitch),
                (float)Math.Cos(yaw) * cosPitch
            );

            // Yaw 0, pitch 0 and distance 10 around the origin give (0, 0, 10). A distance of 0
            // puts the camera on the target, and LookAt then keeps the old angles.
            Position = target + (offset * distance);
            // A positive orbit pitch puts the camera above the target, so toTarget.Y is negative
            // and the resulting Pitch looks down.
            LookAt(target);
        }
    }
}
