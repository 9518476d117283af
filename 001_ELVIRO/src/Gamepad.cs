using System;
using SDL2;

namespace ELVIRO {
	/// <summary>
	/// Process wide controller input. SDL's GameController API is a fixed layout
	/// table, so the buttons and axes below mean the same thing on an Xbox pad, a
	/// PlayStation pad, a Switch Pro controller and most third party ones without
	/// per device code.
	///
	/// SDL stores opened controllers back to back, so an unplug would shift every
	/// slot above it down and move a running player onto somebody else's pad. The
	/// slots here instead stay where they were opened, an unplugged controller
	/// simply reports not Connected, and a plugged one goes into the first free
	/// slot.
	///
	/// Gamepad.Update is called once per frame, then each scene reads whichever
	/// states it owns. A player who picks up a pad mid-session gets input without
	/// touching any scene.
	/// </summary>
	public static class Gamepad {
		/// <summary>How many controllers the library will look at once.</summary>
		public const int SlotCount = 4;

		/// <summary>The states themselves, created once and never replaced.</summary>
		private static readonly GamepadState[] _slots;

		/// <summary>
		/// Which SDL device is plugged into a slot, -1 when it is free. SDL calls
		/// them device indexes and renumbers them the moment a pad goes away, so
		/// they cannot be kept; instance ids are what telling two pads apart means.
		/// </summary>
		private static readonly int[] _instanceIds;

		private static GamepadState[] CreateSlots() {
			var slots = new GamepadState[SlotCount];
			for (int i = 0; i < SlotCount; ++i) slots[i] = new GamepadState();
			return slots;
		}

		static Gamepad() {
			_slots = CreateSlots();
			_instanceIds = new int[SlotCount];
			for (int i = 0; i < SlotCount; ++i) _instanceIds[i] = -1;
		}

		/// <summary>
		/// The state in a slot, zero based up to SlotCount - 1. A request outside
		/// that range gets the nearest slot rather than an error: rendering art or
		/// showing a label asks for a player's pad that may not be plugged in, and
		/// an exception thrown from a label is worse than a default glyph.
		/// </summary>
		public static GamepadState GetState(int slot) {
			if (slot < 0) slot = 0;
			if (slot >= SlotCount) slot = SlotCount - 1;
			return _slots[slot];
		}

		/// <summary>Slot zero, the only one a one pad game needs.</summary>
		public static GamepadState Default { get { return _slots[0]; } }

		/// <summary>How many slots currently hold a connected controller.</summary>
		public static int ConnectedCount {
			get {
				int count = 0;
				for (int i = 0; i < SlotCount; ++i) if (_slots[i].Connected) ++count;

				return count;
			}
		}

		/// <summary>
		/// Picks up plugged and unplugged controllers, then fetches fresh states
		/// for every slot and advances the edge tables. Called once per frame,
		/// before any scene updates.
		/// </summary>
		public static void Update() {
			Rescan();
			for (int i = 0; i < SlotCount; ++i) _slots[i].Update();
		}

		private static void Rescan() {
			// A slot whose pad went away this frame is handed back first, so a pad
			// plugged in to replace it below can take that same slot.
			for (int i = 0; i < SlotCount; ++i) {
				if (_slots[i].Connected && SDL.SDL_GameControllerGetAttached(_slots[i].Handle) == SDL.SDL_bool.SDL_FALSE) {
					SDL.SDL_GameControllerClose(_slots[i].Handle);
					_slots[i].Detach();
					_instanceIds[i] = -1;
				}
			}

			int num = SDL.SDL_NumJoysticks();
			for (int i = 0; i < num; ++i) {
				if (SDL.SDL_IsGameController(i) == SDL.SDL_bool.SDL_FALSE) continue;

				int id = SDL.SDL_JoystickGetDeviceInstanceID(i);
				if (IsAlreadyAttached(id)) continue;

				int slot = FindFreeSlot();
				if (slot < 0) break;

				IntPtr handle = SDL.SDL_GameControllerOpen(i);
				if (handle == IntPtr.Zero) continue;

				_slots[slot].Attach(handle);
				_instanceIds[slot] = id;
			}
		}

		private static bool IsAlreadyAttached(int instanceId) {
			for (int i = 0; i < SlotCount; ++i) if (_instanceIds[i] == instanceId) return true;

			return false;
		}

		private static int FindFreeSlot() {
			for (int i = 0; i < SlotCount; ++i) if (!_slots[i].Connected) return i;

			return -1;
		}
	}
}
