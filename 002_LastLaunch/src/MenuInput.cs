using ELVIRO;
using SDL2;

namespace LastLaunch
{
    /// <summary>Read-only input for menu screens: edge-triggered key and button reads by
    /// polling, so menus never subscribe to the toolkit's shared key and button events.</summary>
    public static class MenuInput
    {
        /// <summary>
        /// On SDL's stick axes negative Y is up, so Up reads the left stick pushed negative.
        /// </summary>
        public static bool Up => Key(SDL.SDL_Scancode.SDL_SCANCODE_UP)
            || Pad(SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_UP)
            || Stick(SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_LEFTY, positive: false);

        public static bool Down => Key(SDL.SDL_Scancode.SDL_SCANCODE_DOWN)
            || Pad(SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_DOWN)
            || Stick(SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_LEFTY, positive: true);

        public static bool Left => Key(SDL.SDL_Scancode.SDL_SCANCODE_LEFT)
            || Pad(SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_LEFT)
            || Stick(SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_LEFTX, positive: false);

        public static bool Right => Key(SDL.SDL_Scancode.SDL_SCANCODE_RIGHT)
            || Pad(SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_RIGHT)
            || Stick(SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_LEFTX, positive: true);

        public static bool Confirm => Controls.Confirm;

        /// <summary>
        /// Back is Controls.Back plus any pad's B button.
        /// </summary>
        public static bool Back => Controls.Back
            || Pad(SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_B);

        /// <summary>Clears the highlighted entry: Delete, Backspace or any pad's X.</summary>
        public static bool Clear => Key(SDL.SDL_Scancode.SDL_SCANCODE_DELETE)
            || Key(SDL.SDL_Scancode.SDL_SCANCODE_BACKSPACE)
            || Pad(SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_X);

        /// <summary>Page Up, Q or the left bumper; Page Down, E or the right bumper: turn the
        /// menu's page.</summary>
        public static bool PrevTab => Key(SDL.SDL_Scancode.SDL_SCANCODE_PAGEUP)
            || Key(SDL.SDL_Scancode.SDL_SCANCODE_Q)
            || Pad(SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_LEFTSHOULDER);

        public static bool NextTab => Key(SDL.SDL_Scancode.SDL_SCANCODE_PAGEDOWN)
            || Key(SDL.SDL_Scancode.SDL_SCANCODE_E)
            || Pad(SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_RIGHTSHOULDER);

        private static bool Key(SDL.SDL_Scancode key) => Input.Pressed(key);

        private static bool Pad(SDL.SDL_GameControllerButton button)
        {
            // Every slot is checked and unconnected ones are skipped, so any connected pad can
            // drive the menus. The first press found returns true.
            for (int n = 0; n < Gamepad.SlotCount; n++)
            {
                var pad = Gamepad.GetState(n);
                if (pad.Connected && pad.Pressed(button)) return true;
            }
            return false;
        }

        /// <summary>The left stick pushed past half way along an axis on any pad, edge
        /// triggered like the keys.</summary>
        private static bool Stick(SDL.SDL_GameControllerAxis axis, bool positive)
        {
            for (int n = 0; n < Gamepad.SlotCount; n++)
            {
                var pad = Gamepad.GetState(n);
                // The threshold is the shared GamepadState.DefaultDeadzone.
                if (pad.Connected && pad.AxisPressed(axis, positive, GamepadState.DefaultDeadzone)) return true;
            }
            return false;
        }
    }
}
