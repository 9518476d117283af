/*
 * Tracks the mouse from SDL events: position, a mask of held buttons, a running wheel total, and
 * per-tick press, release and wheel-delta edges. The expected order is BeginTick first, then Feed
 * for each event in that tick, so edges read afterwards describe only that tick. ReadMouse updates
 * only position and held buttons. SetPosition, SetButtons and AddWheel change the same fields
 * directly, without SDL events.
 */
using ELVIRO.Interfaces;
using SDL2;

namespace ELVIRO
{
    public sealed class MouseState : IMouseInput
    {
        private int  _x, _y, _wheel, _wheelDelta;
        private uint _buttons;
        private int  _clip;
        private bool _leftPressed, _rightPressed, _middlePressed;
        private bool _leftReleased, _rightReleased, _middleReleased;

        public int  X => _x;
        public int  Y => _y;
        public int  Wheel => _wheel;
        public int  WheelDelta => _wheelDelta;
        public uint Buttons => _buttons;
        public int  Clip => _clip;
        public bool LeftMouse => (_buttons & SDL.SDL_BUTTON_LMASK) != 0;
        public bool RightMouse => (_buttons & SDL.SDL_BUTTON_RMASK) != 0;
        public bool MiddleMouse => (_buttons & SDL.SDL_BUTTON_MMASK) != 0;

        public bool LeftPressed => _leftPressed;
        public bool RightPressed => _rightPressed;
        public bool MiddlePressed => _middlePressed;
        public bool LeftReleased => _leftReleased;
        public bool RightReleased => _rightReleased;
        public bool MiddleReleased => _middleReleased;

        /// <summary>
        /// Clears only the edge flags and the wheel delta. Position, the held-button mask and the
        /// wheel total carry over into the next tick.
        /// </summary>
        public void BeginTick ()
        {
            _leftPressed = _rightPressed = _middlePressed = false;
            _leftReleased = _rightReleased = _middleReleased = false;
            _wheelDelta = 0;
        }

        public void Feed (SDL.SDL_Event e)
        {
            // Position and the held mask are updated before the edge flags are set, so a button
            // event changes both in one call.
            ReadMouse (e);
            switch (e.type)
            {
                case SDL.SDL_EventType.SDL_MOUSEBUTTONDOWN:
                case SDL.SDL_EventType.SDL_MOUSEBUTTONUP:
                {
                    bool down = e.type == SDL.SDL_EventType.SDL_MOUSEBUTTONDOWN;
                    switch (e.button.button)
                    {
                        case (byte)SDL.SDL_BUTTON_LEFT:
                            // A press and a release of the same button in one tick leave both
                            // flags true.
                            if (down) _leftPressed = true; else _leftReleased = true;
                            break;
                        case (byte)SDL.SDL_BUTTON_RIGHT:
                            if (down) _rightPressed = true; else _rightReleased = true;
                            break;
                        case (byte)SDL.SDL_BUTTON_MIDDLE:
                            if (down) _middlePressed = true; else _middleReleased = true;
                            break;
                    }
                    break;
                }
                case SDL.SDL_EventType.SDL_MOUSEWHEEL:
                {
                    // A flipped wheel direction (value 1) has its y negated to keep the sign
                    // consistent. For example, y of 2 when flipped gives d of -2, which is added
                    // to both the total and the tick delta.
                    int d = e.wheel.direction == 1u ? -e.wheel.y : e.wheel.y;
                    _wheel += d;
                    _wheelDelta += d;
                    break;
                }
            }
        }

        public void ReadMouse (SDL.SDL_Event e)
        {
            switch (e.type)
            {
                case SDL.SDL_EventType.SDL_MOUSEMOTION:
                    _x = e.motion.x;
                    _y = e.motion.y;
                    // Motion events carry the full button state, so the mask is replaced whole
                    // rather than updated bit by bit.
                    _buttons = e.motion.state;
                    break;
                case SDL.SDL_EventType.SDL_MOUSEBUTTONDOWN:
                case SDL.SDL_EventType.SDL_MOUSEBUTTONUP:
                    _x = e.button.x;
                    _y = e.button.y;
                    // Button numbers 1 to 32 map to bit (button - 1), which keeps the shift within
                    // a 32-bit mask. For example, the right button (3) gives 1u << 2, which is 4,
                    // the same as SDL_BUTTON_RMASK.
                    if (e.button.button >= 1 && e.button.button <= 32)
                    {
                        uint mask = 1u << (e.button.button - 1);
                        if (e.type == SDL.SDL_EventType.SDL_MOUSEBUTTONDOWN)
                            _buttons |= mask;
                        else
                            _buttons &= ~mask;
                    }
                    break;
            }
        }

        // Simulation overrides.
        public void SetPosition (int x, int y) { _x = x; _y = y; }

        // SetButtons also synthesises press/release edges by diffing against the
        // last-pushed mask.
        public void SetButtons (uint buttons)
        {
            // For example, before = 1 (left held) and after = 4 (right held) give gained = 4 and
            // lost = 1. That sets RightPressed and LeftReleased. Flags are only ever set true
            // here; BeginTick is what clears them.
            uint before = _buttons;
            uint after  = buttons;
            uint gained = after  & ~before;
            uint lost   = before & ~after;

            if ((gained & SDL.SDL_BUTTON_LMASK) != 0) _leftPressed   = true;
            if ((gained & SDL.SDL_BUTTON_RMASK) != 0) _rightPressed  = true;
            if ((gained & SDL.SDL_BUTTON_MMASK) != 0) _middlePressed = true;
            if ((lost   & SDL.SDL_BUTTON_LMASK) != 0) _leftReleased   = true;
            if ((lost   & SDL.SDL_BUTTON_RMASK) != 0) _rightReleased  = true;
            if ((lost   & SDL.SDL_BUTTON_MMASK) != 0) _middleReleased = true;

            _buttons = buttons;
        }

        /// <summary>
        /// Changes the total and the tick delta the same way a wheel event does, but applies no
        /// direction flip.
        /// </summary>
        public void AddWheel (int delta) { _wheel += delta; _wheelDelta += delta; }
    }
}
