using System;
using SDL2;

namespace ELVIRO {
	/// <summary>
	/// One physical input, whichever device it comes from: a key, a mouse
	/// button, or a controller button or stick direction. The codes are
	/// scancodes for keys and SDL_GameControllerButton and
	/// SDL_GameControllerAxis for controllers.
	///
	/// Immutable and value typed, so two bindings naming the same input on
	/// the same pad compare equal no matter who made them. Axis bindings
	/// carry the deadzone they are read with.
	/// </summary>
	public readonly struct InputBinding : IEquatable<InputBinding> {
		/// <summary>What device and event form this binding watches.</summary>
		public InputBindingKind Kind { get; }

		/// <summary>The scancode for Key, the MouseButton value or the controller enum otherwise, widened to int.</summary>
		public int Code { get; }

		/// <summary>Which pad, 0 to Gamepad.SlotCount - 1, for everything except Key and MouseButton.</summary>
		public int Player { get; }

		/// <summary>
		/// The threshold an axis binding reads with, only meaningful for
		/// GamepadAxisPositive and GamepadAxisNegative and zero else.
		/// </summary>
		public float Deadzone { get; }

		private InputBinding(InputBindingKind kind, int code, int player, float deadzone) {
			Kind = kind;
			Code = code;
			Player = player;
			Deadzone = deadzone;
		}

		/// <summary>A keyboard key.</summary>
		public static InputBinding Key(SDL.SDL_Scancode scancode) {
			return new InputBinding(InputBindingKind.Key, (int)scancode, 0, 0f);
		}

		/// <summary>Left, middle or right mouse button.</summary>
		public static InputBinding Mouse(MouseButton button) {
			return new InputBinding(InputBindingKind.MouseButton, (int)button, 0, 0f);
		}

		/// <summary>A controller button on the given pad.</summary>
		public static InputBinding GamepadButton(SDL.SDL_GameControllerButton button, int player = 0) {
			return new InputBinding(InputBindingKind.GamepadButton, (int)button, player, 0f);
		}

		/// <summary>
		/// The named stick or trigger past the deadzone on the positive side.
		/// </summary>
		public static InputBinding GamepadAxisPositive(SDL.SDL_GameControllerAxis axis, int player = 0, float deadzone = GamepadState.DefaultDeadzone) {
			return new InputBinding(InputBindingKind.GamepadAxisPositive, (int)axis, player, deadzone);
		}

		/// <summary>Same axis, the negative side of it.</summary>
		public static InputBinding GamepadAxisNegative(SDL.SDL_GameControllerAxis axis, int player = 0, float deadzone = GamepadState.DefaultDeadzone) {
			return new InputBinding(InputBindingKind.GamepadAxisNegative, (int)axis, player, deadzone);
		}

		internal bool Down(InputState keyboard, MouseState mouse) {
			switch (Kind) {
				case InputBindingKind.Key: return keyboard.Down((SDL.SDL_Scancode)Code);
				case InputBindingKind.MouseButton: return MouseDown(mouse, (MouseButton)Code);
				case InputBindingKind.GamepadButton: return Gamepad.GetState(Player).Down((SDL.SDL_GameControllerButton)Code);
				case InputBindingKind.GamepadAxisPositive: return Gamepad.GetState(Player).AxisDown((SDL.SDL_GameControllerAxis)Code, true, Deadzone);
				case InputBindingKind.GamepadAxisNegative: return Gamepad.GetState(Player).AxisDown((SDL.SDL_GameControllerAxis)Code, false, Deadzone);
			}

			return false;
		}

		internal bool Pressed(InputState keyboard, MouseState mouse) {
			switch (Kind) {
				case InputBindingKind.Key: return keyboard.Pressed((SDL.SDL_Scancode)Code);
				case InputBindingKind.MouseButton: return MousePressed(mouse, (MouseButton)Code);
				case InputBindingKind.GamepadButton: return Gamepad.GetState(Player).Pressed((SDL.SDL_GameControllerButton)Code);
				case InputBindingKind.GamepadAxisPositive: return Gamepad.GetState(Player).AxisPressed((SDL.SDL_GameControllerAxis)Code, true, Deadzone);
				case InputBindingKind.GamepadAxisNegative: return Gamepad.GetState(Player).AxisPressed((SDL.SDL_GameControllerAxis)Code, false, Deadzone);
			}

			return false;
		}

		internal bool Released(InputState keyboard, MouseState mouse) {
			switch (Kind) {
				case InputBindingKind.Key: return keyboard.Released((SDL.SDL_Scancode)Code);
				case InputBindingKind.MouseButton: return MouseReleased(mouse, (MouseButton)Code);
				case InputBindingKind.GamepadButton: return Gamepad.GetState(Player).Released((SDL.SDL_GameControllerButton)Code);
				case InputBindingKind.GamepadAxisPositive: return Gamepad.GetState(Player).AxisReleased((SDL.SDL_GameControllerAxis)Code, true, Deadzone);
				case InputBindingKind.GamepadAxisNegative: return Gamepad.GetState(Player).AxisReleased((SDL.SDL_GameControllerAxis)Code, false, Deadzone);
			}

			return false;
		}

		/// <summary>
		/// Whether the input was held the previous poll, worked out from the
		/// current state and its edges: a fresh press was up, a fresh release
		/// was down, and otherwise nothing changed.
		/// </summary>
		internal bool WasDown(InputState keyboard, MouseState mouse) {
			if (Pressed(keyboard, mouse)) return false;
			if (Released(keyboard, mouse)) return true;

			return Down(keyboard, mouse);
		}

		private static bool MouseDown(MouseState mouse, MouseButton button) {
			switch (button) {
				case MouseButton.Left: return mouse.LeftMouse;
				case MouseButton.Right: return mouse.RightMouse;
				default: return mouse.MiddleMouse;
			}
		}

		private static bool MousePressed(MouseState mouse, MouseButton button) {
			switch (button) {
				case MouseButton.Left: return mouse.LeftPressed;
				case MouseButton.Right: return mouse.RightPressed;
				default: return mouse.MiddlePressed;
			}
		}

		private static bool MouseReleased(MouseState mouse, MouseButton button) {
			switch (button) {
				case MouseButton.Left: return mouse.LeftReleased;
				case MouseButton.Right: return mouse.RightReleased;
				default: return mouse.MiddleReleased;
			}
		}

		/// <summary>
		/// Device, code and player, so the same axis spelled as Negative
		/// rather than Positive stays a distinct binding. Deadzone is omitted
		/// because two bindings differing only in threshold are still the
		/// same input.
		/// </summary>
		public bool Equals(InputBinding other) {
			return Kind == other.Kind && Code == other.Code && Player == other.Player;
		}

		public override bool Equals(object obj) {
			return obj is InputBinding other && Equals(other);
		}

		public override int GetHashCode() {
			return (((int)Kind) * 397 ^ Code) * 397 ^ Player;
		}

		public override string ToString() {
			switch (Kind) {
				case InputBindingKind.Key: return ((SDL.SDL_Scancode)Code).ToString();
				case InputBindingKind.MouseButton: return "Mouse" + (MouseButton)Code;
				case InputBindingKind.GamepadButton: return "Pad" + Player + "." + (SDL.SDL_GameControllerButton)Code;
				case InputBindingKind.GamepadAxisPositive: return "Pad" + Player + "." + (SDL.SDL_GameControllerAxis)Code + "+";
				case InputBindingKind.GamepadAxisNegative: return "Pad" + Player + "." + (SDL.SDL_GameControllerAxis)Code + "-";
				default: return Kind.ToString();
			}
		}
	}

	/// <summary>
	/// Process wide keyboard input through one shared InputState. Actions
	/// bind one or more keys under a name.
	/// </summary>
	public static class Input {
		public static void Update() { Default.Update(); }
		public static void Reset() { Default.Reset(); }

		public static bool Down(SDL.SDL_Scancode key) { return Default.Down(key); }
		public static bool Pressed(SDL.SDL_Scancode key) { return Default.Pressed(key); }
		public static bool Released(SDL.SDL_Scancode key) { return Default.Released(key); }

		public static InputAction Bind(string name, params SDL.SDL_Scancode[] keys) { return Default.Bind(name, keys); }
		public static InputAction GetAction(string name) { return Default.GetAction(name); }
		public static void ClearActions() { Default.ClearActions(); }

		public static InputState Default { get; } = new InputState();
	}

	/// <summary>
	/// A named set of keys. Down is any key held, Pressed is Down turning on
	/// across those same keys, Released is Down turning off across them.
	/// </summary>
	public sealed class InputAction {
		private readonly InputState _owner;
		private SDL.SDL_Scancode[] _keys;

		/// <summary>
		/// Owner is the state whose snapshot decides which of these keys are
		/// down this frame.
		/// </summary>
		internal InputAction(InputState owner, string name, SDL.SDL_Scancode[] keys) {
			_owner = owner;
			Name = name;
			_keys = keys;
		}

		/// <summary>The label the action was bound under, kept as given; lookups match it case insensitively.</summary>
		public string Name { get; private set; }

		/// <summary>A copy of the keys, so callers cannot mutate the internal array.</summary>
	public SDL.SDL_Scancode[] Keys { get { return (SDL.SDL_Scancode[])_keys.Clone(); } }

		/// <summary>
		/// Replaces the key set with a copy of the given keys in one
		/// assignment.
		/// </summary>
		public void SetKeys(params SDL.SDL_Scancode[] keys) {
			if (keys == null) throw new ArgumentNullException("keys");
			_keys = (SDL.SDL_Scancode[])keys.Clone();
		}

		/// <summary>True while any of this action's keys is held, read through the owner's snapshot.</summary>
		public bool Down {
			get {
				for (int i = 0; i < _keys.Length; ++i) if (_owner.Down(_keys[i])) return true;

				return false;
			}
		}

		/// <summary>
		/// True once any key is Down in the current snapshot while none of
		/// them was in the previous one.
		/// </summary>
		public bool Pressed {
			get {
				if (!Down) return false;

				for (int i = 0; i < _keys.Length; ++i) if (_owner.WasDown(_keys[i])) return false;

				return true;
			}
		}

		/// <summary>The mirror of Pressed, none of these keys Down this snapshot while one was in the last.</summary>
		public bool Released {
			get {
				if (Down) return false;

				for (int i = 0; i < _keys.Length; ++i) if (_owner.WasDown(_keys[i])) return true;

				return false;
			}
		}
	}
}
