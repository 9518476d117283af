using System;
using System.Drawing;

namespace LastLaunch
{
    /// <summary>A small loose body in a room: it falls, bounces off walls, bounces once off
    /// the floor after a hard landing, slows by friction on the ground and is carried by
    /// belts.  The body is axis-aligned; only its bounds are given, in pixels.</summary>
    public sealed class LooseBody
    {
        /// <summary>Gravity added each frame while airborne, in pixels.</summary>
        public const float Gravity = 0.2f;

        /// <summary>Falling speed cap, in pixels.</summary>
        public const float MaxFall = 4f;

        /// <summary>Horizontal speed kept per frame while on solid ground.</summary>
        public const float GroundFriction = 0.85f;

        /// <summary>Horizontal speed kept per frame while airborne.</summary>
        public const float AirDrag = 0.995f;

        /// <summary>Speed kept when bouncing sideways off a solid wall.</summary>
        public const float WallBounce = 0.35f;

        /// <summary>Vertical speed kept when bouncing off the floor.</summary>
        public const float FloorBounce = 0.3f;

        /// <summary>The smallest downward landing speed that bounces rather than stops.</summary>
        private const float HardLanding = 2f;

        private bool _bounced;

        public LooseBody(float x, float y, int w, int h, float vx = 0f, float vy = 0f)
        {
            X = x;
            Y = y;
            W = w;
            H = h;
            VX = vx;
            VY = vy;
        }

        public float X { get; set; }
        public float Y { get; set; }
        public int W { get; }
        public int H { get; }
        public float VX { get; set; }
        public float VY { get; set; }

        /// <summary>The pixel bounds, rounded down.</summary>
        public Rectangle Bounds => new Rectangle(
            (int)Math.Floor(X), (int)Math.Floor(Y), W, H);

        /// <summary>True when the body is standing on the ground this frame.</summary>
        public bool OnGround { get; private set; }

        /// <summary>The downward speed the body landed at this frame, or 0.</summary>
        public float Landed { get; private set; }

        /// <summary>The speed the body hit a wall at this frame, or 0.  The body has already
        /// bounced back, so this is read rather than the (reversed) velocity.</summary>
        public float HitWall { get; private set; }

        /// <summary>Stops the body bouncing off the floor from now on.</summary>
        public void NoMoreBounce() => _bounced = true;

        /// <summary>Moves one frame in <paramref name="room"/>.</summary>
        public void Update(Room room)
        {
            Landed = 0f;
            HitWall = 0f;

            if (room.IsGround(Bounds) && VY >= 0f)
            {
                OnGround = true;
                VY = 0f;
                float carry = room.BeltSpeedUnder(Bounds);
                if (carry != 0f)
                {
                    VX = carry;
                    MoveX(room);
                }
                else
                {
                    VX *= GroundFriction;
                    if (Math.Abs(VX) < 0.05f) VX = 0f;
                    MoveX(room, report: true);
                }
                return;
            }

            OnGround = false;
            VY = Math.Min(VY + Gravity, MaxFall);
            VX *= AirDrag;
            MoveX(room, report: true);

            // A fall that would pass a floor stops on it.
            float yBefore = Y + H;
            if (VY > 0f && room.FloorBetween(X + W / 2f, yBefore, yBefore + VY, out int floorY))
            {
                Y = floorY - H;
                Landed = VY;
                // A hard landing bounces, once.
                if (!_bounced && VY > HardLanding) VY = -VY * FloorBounce;
                else VY = 0f;
                _bounced = true;
            }
            else if (VY < 0f && room.IsSolidPoint(X + W / 2f, Y + VY))
            {
                // Something solid above stops the rise.
                VY = 0f;
            }
            else
            {
                Y += VY;
            }
        }

        private void MoveX(Room room, bool report = false)
        {
            if (VX == 0f) return;
            Rectangle b = Bounds;
            b.X = (int)Math.Floor(X + VX);
            if (b.X != Bounds.X && room.Map.IsSolid(b))
            {
                if (report) HitWall = Math.Abs(VX);
                VX = -VX * WallBounce;
            }
            else
            {
                X += VX;
            }
        }
    }
}
