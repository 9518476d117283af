/*
 * Exposes a single shared mouse state through a lazily created instance. Every property and update
 * call is forwarded to the one MouseState it owns, so callers see the same values whether they
 * read this object or its State.
 */
using ELVIRO.Interfaces;
using SDL2;

namespace ELVIRO
{
    public class MouseInput : IMouseInput
    {
        private static MouseInput _instance;
        /// <summary>
        /// The instance is created on first access, and each later access returns that same object.
        /// </summary>
        public static MouseInput Instance => _instance ??= new MouseInput ();

        public MouseState State { get; } = new MouseState ();

        public int X => State.X;
        public int Y => State.Y;
        public int Wheel => State.Wheel;
        public int WheelDelta => State.WheelDelta;
        public uint Buttons => State.Buttons;
        public int Clip => State.Clip;
        public bool LeftMouse => State.LeftMouse;
        public bool RightMouse => State.RightMouse;
        public bool MiddleMouse => State.MiddleMouse;
        public bool LeftPressed => State.LeftPressed;
        public bool RightPressed => State.RightPressed;
        public bool MiddlePressed => State.MiddlePressed;
        public bool LeftReleased => State.LeftReleased;
        public bool RightReleased => State.RightReleased;
        public bool MiddleReleased => State.MiddleReleased;

        private MouseInput () { }

        internal void BeginTick () => State.BeginTick ();
        internal void Feed (SDL.SDL_Event e) => State.Feed (e);
        public void ReadMouse (SDL.SDL_Event e) => State.ReadMouse (e);
    }
}
