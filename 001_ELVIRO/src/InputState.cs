using System;
using System.Collections.Generic;
using SDL2;

namespace ELVIRO {
	/// <summary>
	/// Per frame snapshot of a keyboard, filled by a keyboard source once per
	/// Update.
	///
	/// The state keeps two tables, 512 bytes each, so key polling never
	/// allocates. Update swaps them and has the source refill the current
	/// one, and every key query is a bounds check and a byte test.
	/// </summary>
	public sealed class InputState {
		/// <summary>The size of SDL's scancode table.</summary>
		private const int KeyCount = 512;

		/// <summary>
		/// The producer behind Update. Defaults to SdlKeyboardSource. Null is
		/// rejected on assignment, or Update would lose the only thing that
		/// fills the table.
		/// </summary>
	public IKeyboardSource Source {
		get { return _source; }
		set { _source = value ?? throw new ArgumentNullException("value"); }
	}

		public void Update() {
			// Last frame's reading becomes the previous table, and the source refills the other one.
			byte[] spare = _before;
			_before = _now;
			_now = spare;
			// After the swap this table still holds the reading from two frames back and is not
			// cleared, so the source has to write every entry or old presses carry over.
			_source.GetKeys(_now);
		}

		/// <summary>
		/// Clears both tables so nothing reads as held or pressed.
		/// </summary>
	public void Reset() {
			Array.Clear(_now, 0, _now.Length);
			// Both must be cleared. Clearing only the current table would make Released fire next
			// frame for every key held before.
			Array.Clear(_before, 0, _before.Length);
		}

		public bool Down(SDL.SDL_Scancode key) { return Value(_now, key); }
		/// <summary>
		/// Down in both snapshots reads false, so this holds for one frame per press.
		/// </summary>
		public bool Pressed(SDL.SDL_Scancode key) { return Value(_now, key) && !Value(_before, key); }
		public bool Released(SDL.SDL_Scancode key) { return !Value(_now, key) && Value(_before, key); }

		/// <summary>
		/// True in the snapshot Update replaced with this frame's, which is
		/// what <see cref="InputAction"/> reads for its edges.
		/// </summary>
		internal bool WasDown(SDL.SDL_Scancode key) { return Value(_before, key); }

		/// <summary>
		/// Bounds checked so a nonsense <see cref="SDL.SDL_Scancode"/>
		/// reads false instead of throwing out of a scene.
		/// </summary>
		private static bool Value(byte[] table, SDL.SDL_Scancode key) {
			int index = (int)key;
			return index >= 0 && index < table.Length && table[index] != 0;
		}

		/// <summary>
		/// Defines a named action, or replaces the key list of an existing
		/// one. The name matches case insensitively, and returns the action so
		/// a scene can keep the reference.
		/// </summary>
	public InputAction Bind(string name, params SDL.SDL_Scancode[] keys) {
			if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("An action needs a name.", "name");
			if (keys == null) throw new ArgumentNullException("keys");

			// "Jump" and "JUMP" share one entry. The action keeps the spelling it was first bound
			// with.
			string key = name.ToUpperInvariant();
			InputAction existing;
			if (_actions.TryGetValue(key, out existing)) {
				// The same instance comes back so references a scene already holds see the new
				// keys.
				existing.SetKeys(keys);
				return existing;
			}

			// Cloned so later edits to the caller's array leave the binding alone.
			var action = new InputAction(this, name, (SDL.SDL_Scancode[])keys.Clone());
			_actions[key] = action;
			return action;
		}

		/// <summary>The action by name, or null if it was never bound, case insensitively.</summary>
	public InputAction GetAction(string name) {
			InputAction action;
			return name != null && _actions.TryGetValue(name.ToUpperInvariant(), out action) ? action : null;
		}

		/// <summary>
		/// Drops every action, so rewiring input starts clean rather than
		/// fighting names left behind by a previous run.
		/// </summary>
	public void ClearActions() {
		_actions.Clear();
	}

		private byte[] _now = new byte[KeyCount];
		private byte[] _before = new byte[KeyCount];
		private readonly Dictionary<string, InputAction> _actions = new Dictionary<string, InputAction>();
		private IKeyboardSource _source = new SdlKeyboardSource();
}
}
