using System;
using SDL2;

namespace ELVIRO {
	/// <summary>
	/// One controller's buttons, sticks and triggers, not the raw SDL device.
	/// The buttons and their semantics come from SDL's GameController
	/// mapping: same names on Xbox, PlayStation and Switch pads and all the
	/// third party ones that ship a mapping.
	///
	/// A state stays in its slot; Gamepad.Update refreshes it once per frame
	/// and scenes read it through Gamepad.GetState.
	///
	/// "Down" is what the hardware reads this poll and carries no edge memory.
	/// "Pressed" is what it did not read last poll. "Released" is what it
	/// did.
	/// </summary>
	public sealed class GamepadState {
		/// <summary>
		/// How far a trigger or stick has to move before it counts as pressed
		/// or released, on the normalized range of 0 to 1.
		/// </summary>
		public const float DefaultDeadzone = 0.5f;

		/// <summary>The size of SDL's button table.</summary>
		private const int ButtonCount = 21;

		/// <summary>Four stick axes and two triggers.</summary>
		private const int AxisCount = 6;

		/// <summary>False in a free slot and after an unplug, until the pad is opened again.</summary>
		public bool Connected { get { return _handle != IntPtr.Zero; } }

		/// <summary>The pad's reported name, empty in a free slot.</summary>
		public string Name { get; private set; } = string.Empty;

		/// <summary>
		/// SDL's instance id for the attached device, -1 in a free slot. An
		/// unplug and plug-in gets a new id.
		/// </summary>
		public int InstanceId { get; private set; } = -1;

		/// <summary>SDL's controller object, handed to SDL_GameControllerClose by the scan that detached it.</summary>
		internal IntPtr Handle { get { return _handle; } }

		internal void Attach(IntPtr handle) {
			_handle = handle;
			Name = SDL.SDL_GameControllerName(handle) ?? string.Empty;
			IntPtr joystick = SDL.SDL_GameControllerGetJoystick(handle);
			InstanceId = joystick != IntPtr.Zero ? SDL.SDL_JoystickInstanceID(joystick) : -1;
			Array.Clear(_now, 0, _now.Length);
			Array.Clear(_before, 0, _before.Length);
			Array.Clear(_axisNow, 0, _axisNow.Length);
			Array.Clear(_axisBefore, 0, _axisBefore.Length);
		}

		internal void Detach() {
			_handle = IntPtr.Zero;
			Name = string.Empty;
			InstanceId = -1;
			Array.Clear(_now, 0, _now.Length);
			Array.Clear(_before, 0, _before.Length);
			Array.Clear(_axisNow, 0, _axisNow.Length);
			Array.Clear(_axisBefore, 0, _axisBefore.Length);
		}

		/// <summary>
		/// Fetches the latest hardware reading and rolls the edge table
		/// forward. In a free slot the reading goes to zero rather than
		/// freezing, so a pad whose cable came out reads as released.
		/// </summary>
		public void Update() {
			Array.Copy(_now, _before, ButtonCount);
			Array.Copy(_axisNow, _axisBefore, AxisCount);
			if (!Connected) {
				Array.Clear(_now, 0, _now.Length);
				Array.Clear(_axisNow, 0, _axisNow.Length);
				return;
			}
			for (int i = 0; i < ButtonCount; ++i) _now[i] = SDL.SDL_GameControllerGetButton(_handle, (SDL.SDL_GameControllerButton)i) != 0;
			for (int i = 0; i < AxisCount; ++i) _axisNow[i] = Normalize((SDL.SDL_GameControllerAxis)i, SDL.SDL_GameControllerGetAxis(_handle, (SDL.SDL_GameControllerAxis)i));
		}

		/// <summary>
		/// Maps a raw SDL reading onto 0 to 1 for triggers and minus 1 to 1
		/// otherwise. The negative side divides by 32768 so the full short
		/// range lands exactly on minus 1.
		/// </summary>
		private static float Normalize(SDL.SDL_GameControllerAxis axis, short raw) {
			if (axis == SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_TRIGGERLEFT || axis == SDL.SDL_GameControllerAxis.SDL_CONTROLLER_AXIS_TRIGGERRIGHT) return raw > 0 ? raw / 32767.0f : 0.0f;

			return raw >= 0 ? raw / 32767.0f : raw / 32768.0f;
		}

		public bool Down(SDL.SDL_GameControllerButton button) {
			return Value(_now, button);
		}

		public bool Pressed(SDL.SDL_GameControllerButton button) {
			return Value(_now, button) && !Value(_before, button);
		}

		public bool Released(SDL.SDL_GameControllerButton button) {
			return !Value(_now, button) && Value(_before, button);
		}

		private static bool Value(bool[] table, SDL.SDL_GameControllerButton button) {
			int index = (int)button;
			return index >= 0 && index < table.Length && table[index];
		}

		/// <summary>
		/// Triggers come out 0 to 1 and everything else minus 1 to 1. An axis
		/// outside the table reads zero rather than indexing past it.
		/// </summary>
		public float Axis(SDL.SDL_GameControllerAxis axis) {
			int index = (int)axis;
			if (index < 0 || index >= _axisNow.Length) return 0.0f;

			return _axisNow[index];
		}

		/// <summary>
		/// True while a stick or trigger sits at or past the deadzone on the
		/// named side, positive or negative.
		/// </summary>
		public bool AxisDown(SDL.SDL_GameControllerAxis axis, bool positive, float deadzone = DefaultDeadzone) {
			return Crosses(Axis(axis), positive, deadzone);
		}

		/// <summary>
		/// Edge form of AxisDown: past the deadzone this poll and not past it
		/// the previous poll.
		/// </summary>
		public bool AxisPressed(SDL.SDL_GameControllerAxis axis, bool positive, float deadzone = DefaultDeadzone) {
			int index = (int)axis;
			float before = index >= 0 && index < _axisBefore.Length ? _axisBefore[index] : 0f;
			return Crosses(Axis(axis), positive, deadzone) && !Crosses(before, positive, deadzone);
		}

		/// <summary>
		/// The opposite edge: not past the deadzone this poll while it was
		/// past it the previous poll.
		/// </summary>
		public bool AxisReleased(SDL.SDL_GameControllerAxis axis, bool positive, float deadzone = DefaultDeadzone) {
			int index = (int)axis;
			float before = index >= 0 && index < _axisBefore.Length ? _axisBefore[index] : 0f;
			return !Crosses(Axis(axis), positive, deadzone) && Crosses(before, positive, deadzone);
		}

		private static bool Crosses(float value, bool positive, float deadzone) {
			return positive ? value >= deadzone : value <= -deadzone;
		}

		private IntPtr _handle = IntPtr.Zero;
		private readonly bool[] _now = new bool[ButtonCount];
		private readonly bool[] _before = new bool[ButtonCount];
		private readonly float[] _axisNow = new float[AxisCount];
		private readonly float[] _axisBefore = new float[AxisCount];
	}
}
