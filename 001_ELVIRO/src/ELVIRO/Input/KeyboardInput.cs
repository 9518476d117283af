/*
 * Reads SDL's keyboard state array, one byte per scancode, and either tests one entry or copies it
 * into a managed buffer. GetKey first maps a keycode to its scancode. A null state pointer or an
 * out-of-range index gives false or zeroed bytes instead of an exception.
 */
using SDL2;
using System;
using System.Runtime.InteropServices;

namespace ELVIRO
{
    public static class KeyboardInput
    {
        public static bool GetKey (SDL.SDL_Keycode keycode)
        {
            return IsDown (SDL.SDL_GetScancodeFromKey (keycode));
        }

        public static bool IsDown (SDL.SDL_Scancode scancode)
        {
            int index = (int)scancode;
            IntPtr state = SDL.SDL_GetKeyboardState(out int count);

            // The count from SDL bounds the array, so an out-of-range scancode never reads past
            // it.
            if (state == IntPtr.Zero || index < 0 || index >= count)
                return false;

            return Marshal.ReadByte (state, index) != 0;
        }
        public static byte[] GetKeys()
        {
            IntPtr state = SDL.SDL_GetKeyboardState(out int count);

            byte[] keys = new byte[Math.Max(count, 0)];

            if (state != IntPtr.Zero && count > 0)
            {
                Marshal.Copy(state, keys, 0, count);
            }

            return keys;
        }

        public static int GetKeys(byte[] destination)
        {
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            IntPtr state = SDL.SDL_GetKeyboardState(out int count);

            int copied = state == IntPtr.Zero
                ? 0
                : Math.Min(Math.Max(count, 0), destination.Length);

            if (copied > 0)
            {
                Marshal.Copy(state, destination, 0, copied);
            }

            // Zeroes the tail past the copied bytes, so a reused buffer keeps no stale keys; a
            // 600-byte buffer with count 512 copies 512 and clears 88.
            Array.Clear(destination, copied, destination.Length - copied);

            return copied;
        }
    }
}
