using SDL2;

namespace ELVIRO
{
	/// <summary>
	/// A single key press or release. Records the scancode plus the keyboard
	/// modifiers held at the moment of the event.
	/// </summary>
	public struct KeyEvent
	{
		public SDL.SDL_Scancode Scancode;
		public SDL.SDL_Keymod   Modifiers;
		public bool             Repeat;

		public bool Ctrl  => ((int)Modifiers & (int)SDL.SDL_Keymod.KMOD_CTRL) != 0;
		public bool Shift => ((int)Modifiers & (int)(SDL.SDL_Keymod.KMOD_LSHIFT | SDL.SDL_Keymod.KMOD_RSHIFT)) != 0;
		public bool Alt   => ((int)Modifiers & (int)(SDL.SDL_Keymod.KMOD_ALT | SDL.SDL_Keymod.KMOD_LALT)) != 0;
	}
}
