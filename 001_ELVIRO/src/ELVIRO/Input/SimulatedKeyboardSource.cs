using SDL2;
using System;

namespace ELVIRO
{
    /// <summary>
    /// A keyboard source the tests drive directly, key by key, instead of
    /// depending on what the real physical keyboard happens to be doing.
    /// </summary>
    public sealed class SimulatedKeyboardSource : IKeyboardSource
    {
        private const int KeyCount = (int)SDL.SDL_Scancode.SDL_NUM_SCANCODES;

        private readonly byte[] _state = new byte[KeyCount];

        /// <summary>
        /// Stages a key down (true) or up (false). The key stays in that
        /// state until changed again.
        /// </summary>
        public void SetKey(SDL.SDL_Scancode key, bool down)
        {
            int index = (int)key;
            if (index >= 0 && index < _state.Length)
                _state[index] = down ? (byte)1 : (byte)0;
        }

        /// <summary>
        /// Whether <paramref name="key"/> is currently staged as down.
        /// </summary>
        public bool IsKeySet(SDL.SDL_Scancode key)
        {
            int index = (int)key;
            return index >= 0 && index < _state.Length && _state[index] != 0;
        }

        /// <summary>
        /// Stages every key up, as if the keyboard were idle.
        /// </summary>
        public void SetAllKeysUp()
        {
            Array.Clear (_state, 0, _state.Length);
        }

        public int GetKeys(byte[] destination)
        {
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            int copied = Math.Min(_state.Length, destination.Length);
            Array.Copy (_state, destination, copied);
            if (destination.Length > copied)
                Array.Clear (destination, copied, destination.Length - copied);
            return copied;
        }
    }
}
