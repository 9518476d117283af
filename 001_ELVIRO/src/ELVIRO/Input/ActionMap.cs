using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SDL2;

namespace ELVIRO
{
    /// <summary>
    /// One named action: a set of <see cref="InputBinding"/>s that all map to the same thing.
    /// Handed out by <see cref="ActionMap.GetAction"/>.
    /// <para>“Pressed” covers any of its bindings going from not-held to held; “Released” covers
    /// the hold-then-let-go direction, which Jump-by-releasing games want.</para>
    /// </summary>
    public sealed class ActionBinding
    {
        /// <summary>
        /// The handle keeps only the name. Every query looks the bindings up again, so a later
        /// Bind, RemoveBinding or Load applies to handles already given out, and after ClearActions
        /// they return false.
        /// </summary>
        private readonly ActionMap _map;
        private readonly string _name;

        internal ActionBinding(ActionMap map, string name)
        {
            _map = map;
            _name = name;
        }

        public string Name => _name;

        /// <summary>True while any binding is currently held.</summary>
        public bool Down => _map.Down(_name);

        /// <summary>True on the frame any binding went from up to down.</summary>
        public bool Pressed => _map.Pressed(_name);

        /// <summary>True on the frame the last held binding came up — the hold-and-release direction.</summary>
        public bool Released => _map.Released(_name);
    }

    /// <summary>
    /// Named actions that abstract away <em>which</em> key or button triggers them, so remapping a
    /// control doesn't mean rewriting every <c>if</c> that checks it. Feeds from the keyboard and
    /// mouse states plus the gamepad bindings, so <c>"Fire"</c> can be the spacebar <em>and</em>
    /// the gamepad's A at once.
    /// <para>Bindings are configured in code; <see cref="Save"/>/<see cref="Load"/> persist them with
    /// JSON so "rebind your controls" can become a small adapter on top later.</para>
    /// </summary>
    public sealed class ActionMap
    {
        private readonly InputState _keyboard;
        private readonly MouseState _mouse;
        /// <summary>
        /// Both dictionaries are case-insensitive, so "Fire" and "fire" are one action.
        /// </summary>
        private readonly Dictionary<string, List<InputBinding>> _bindings = new Dictionary<string, List<InputBinding>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ActionBinding> _actions = new Dictionary<string, ActionBinding>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps onto the shared keyboard and mouse inputs.
        /// </summary>
        public ActionMap() : this(null, null) { }

        /// <param name="keyboard">Null to use <see cref="Input.Default"/>, the shared one.</param>
        /// <param name="mouse">Null to use <see cref="MouseInput"/>'s shared one.</param>
        public ActionMap(InputState keyboard, MouseState mouse)
        {
            _keyboard = keyboard ?? Input.Default;
            // The shared defaults are looked up once here, not on every query.
            _mouse = mouse ?? MouseInput.Instance.State;
        }

        // -----------------------------------------------------------------
        // Configuration
        // -----------------------------------------------------------------

        /// <summary>
        /// Binds <paramref name="name"/> to these bindings (OR'd), replacing any earlier binding
        /// under the same name. <c>map.Bind("Fire", InputBinding.Key(SDL_Scancode.SDL_SCANCODE_SPACE), InputBinding.GamepadButton(SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_A));</c>.
        /// </summary>
        public ActionBinding Bind(string name, params InputBinding[] bindings)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("An action needs a name.", nameof(name));
            if (bindings == null)
                throw new ArgumentNullException(nameof(bindings));

            // The array is copied, so later changes to the caller's array do not reach the map.
            _bindings[name] = new List<InputBinding>(bindings);
            // The existing handle is reused, so one fetched before a rebind stays valid.
            if (!_actions.TryGetValue(name, out var action))
            {
                action = new ActionBinding(this, name);
                _actions[name] = action;
            }
            return action;
        }

        /// <summary>
        /// Adds one more binding to an existing action (or creates it, empty so far) rather than
        /// replacing what's there, so "Fire" can gain a keyboard key and a gamepad button without
        /// rebuilding the list. Returns the action for chaining.
        /// </summary>
        public ActionBinding AddBinding(string name, InputBinding binding)
        {
            // There is no name check here, unlike Bind. A null name throws from the dictionary,
            // and a blank one creates an action.
            if (!_bindings.TryGetValue(name, out var list))
            {
                list = new List<InputBinding>();
                _bindings[name] = list;
            }
            // Adding the same binding twice keeps a single entry.
            if (!list.Contains(binding))
                list.Add(binding);

            if (!_actions.TryGetValue(name, out var action))
            {
                action = new ActionBinding(this, name);
                _actions[name] = action;
            }
            return action;
        }

        /// <summary>Removes one binding from an action (for "rebind your controls" UIs). Returns true if it was there.</summary>
        public bool RemoveBinding(string name, InputBinding binding)
        {
            // The action and its handle stay even if this empties its list; the action then
            // reports false.
            return name != null && _bindings.TryGetValue(name, out var list) && list.Remove(binding);
        }

        /// <summary>The bindings under a name, for "this is currently S, rebind" UIs.</summary>
        public IReadOnlyList<InputBinding> GetBindings(string name)
        {
            return (name != null && _bindings.TryGetValue(name, out var list)) ? list : Array.Empty<InputBinding>();
        }

        /// <summary>Every action name currently configured, in arbitrary order.</summary>
        public IEnumerable<string> ActionNames => _bindings.Keys;

        /// <summary>The action's named handle, after <see cref="Bind"/> or a load. Null if unknown.</summary>
        public ActionBinding GetAction(string name)
        {
            return (name != null && _actions.TryGetValue(name, out var a)) ? a : null;
        }

        /// <summary>Removes every action and its contents; a load after this brings back what <see cref="Save"/> wrote.</summary>
        public void ClearActions()
        {
            _bindings.Clear();
            _actions.Clear();
        }

        // -----------------------------------------------------------------
        // Queries
        // -----------------------------------------------------------------

        /// <summary>True while any of the action's bindings is currently held. False for an unknown name, not an exception.</summary>
        public bool Down(string name)
        {
            // An unknown name gives false, but a null name throws from the dictionary lookup.
            if (!_bindings.TryGetValue(name, out var list))
                return false;
            for (int i = 0; i < list.Count; i++)
                if (list[i].Down(_keyboard, _mouse))
                    return true;
            return false;
        }

        /// <summary>True on the frame any of the action's bindings went from up to down.</summary>
        public bool Pressed(string name)
        {
            if (!_bindings.TryGetValue(name, out var list))
                return false;
            // True only when none of the bindings was down before. Pressing A while Space is still
            // held is not a new press.
            return AnyDown(list, true) && !AnyDown(list, false);
        }

        /// <summary>True on the frame the last held binding went up (hold then release).</summary>
        public bool Released(string name)
        {
            if (!_bindings.TryGetValue(name, out var list))
                return false;
            // True only when every binding is up now and at least one was down before. Letting go
            // of Space while A is held is not a release.
            return !AnyDown(list, true) && AnyDown(list, false);
        }

        private bool AnyDown(List<InputBinding> list, bool now)
        {
            for (int i = 0; i < list.Count; i++)
            {
                bool d = now ? list[i].Down(_keyboard, _mouse) : list[i].WasDown(_keyboard, _mouse);
                if (d)
                    return true;
            }
            return false;
        }

        // -----------------------------------------------------------------
        // Persistence (JSON)
        // -----------------------------------------------------------------

        /// <summary>Writes every action and its bindings to a JSON file (path resolved by SimpleSettings.ResolvePath). True on success.</summary>
        public bool Save(string fileName)
        {
            return ActionMapFile.Save(fileName, _bindings);
        }

        /// <summary>
        /// Reads an action map written by <see cref="Save"/>, binding each action it holds and
        /// keeping the others. True only if the file was read.
        /// </summary>
        public bool Load(string fileName)
        {
            Dictionary<string, List<InputBinding>> fromFile;
            if (!ActionMapFile.Load(fileName, out fromFile))
                return false;
            foreach (var kvp in fromFile)
                Bind(kvp.Key, kvp.Value.ToArray());
            return true;
        }
    }

    /// <summary>Reads and writes an <see cref="ActionMap"/>'s bindings as a small JSON file, with the path resolved by <see cref="SimpleSettings"/>; backs <see cref="ActionMap.Save"/>/<see cref="ActionMap.Load"/>.</summary>
    public static class ActionMapFile
    {
        private class BindingDto
        {
            /// <summary>
            /// Kind is written as its enum name. Code is written as the raw number of the scancode,
            /// button or axis.
            /// </summary>
            [JsonConverter(typeof(JsonStringEnumConverter))]
            public InputBindingKind Kind { get; set; }
            public int Code { get; set; }
            public int Player { get; set; }
            public float Deadzone { get; set; }
        }

        /// <summary>Writes the dictionary of name → bindings to a JSON file. True on success.</summary>
        public static bool Save(string fileName, IDictionary<string, List<InputBinding>> actions)
        {
            try
            {
                var toWrite = new Dictionary<string, BindingDto[]>(StringComparer.OrdinalIgnoreCase);
                foreach (var kvp in actions)
                {
                    var list = new BindingDto[kvp.Value.Count];
                    for (int i = 0; i < kvp.Value.Count; i++)
                    {
                        var b = kvp.Value[i];
                        list[i] = new BindingDto
                        {
                            Kind = b.Kind,
                            Code = b.Code,
                            Player = b.Player,
                            Deadzone = b.Deadzone
                        };
                    }
                    toWrite[kvp.Key] = list;
                }
                var options = new JsonSerializerOptions { WriteIndented = true };
                File.WriteAllText(SimpleSettings.ResolvePath(fileName), JsonSerializer.Serialize(toWrite, options));
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a name → bindings dictionary. No file, unreadable file, or bad JSON: an empty
        /// dictionary, with a false return so the caller can tell "empty" from "couldn't read".
        /// </summary>
        public static bool Load(string fileName, out Dictionary<string, List<InputBinding>> actions)
        {
            actions = new Dictionary<string, List<InputBinding>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string path = SimpleSettings.ResolvePath(fileName);
                if (!File.Exists(path))
                {
                    return false;
                }
                // Property names match regardless of case, so a hand-edited file with "kind" still
                // reads.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                string json = File.ReadAllText(path);
                Dictionary<string, BindingDto[]> fromFile;
                try
                {
                    fromFile = JsonSerializer.Deserialize<Dictionary<string, BindingDto[]>>(json, options);
                }
                catch (JsonException)
                {
                    return false;
                }
                // A file whose whole content is the JSON null lands here.
                if (fromFile == null)
                {
                    return false;
                }
                foreach (var kvp in fromFile)
                {
                    // A name with a null array is dropped, so Load leaves that action's current
                    // bindings alone. Null entries inside an array are skipped.
                    if (kvp.Value != null)
                    {
                        var list = new List<InputBinding>(kvp.Value.Length);
                        foreach (var d in kvp.Value)
                        {
                            if (d != null)
                            {
                                list.Add(FromDto(d));
                            }
                        }
                        actions[kvp.Key] = list;
                    }
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static InputBinding FromDto(BindingDto d)
        {
            switch (d.Kind)
            {
                case InputBindingKind.Key:
                    return InputBinding.Key((SDL.SDL_Scancode)d.Code);
                case InputBindingKind.MouseButton:
                    return InputBinding.Mouse((MouseButton)d.Code);
                case InputBindingKind.GamepadButton:
                    return InputBinding.GamepadButton((SDL.SDL_GameControllerButton)d.Code, d.Player);
                case InputBindingKind.GamepadAxisPositive:
                    // A Deadzone of 0 or less, including one missing from the file, becomes
                    // GamepadState.DefaultDeadzone.
                    return InputBinding.GamepadAxisPositive((SDL.SDL_GameControllerAxis)d.Code, d.Player, d.Deadzone > 0f ? d.Deadzone : GamepadState.DefaultDeadzone);
                case InputBindingKind.GamepadAxisNegative:
                    return InputBinding.GamepadAxisNegative((SDL.SDL_GameControllerAxis)d.Code, d.Player, d.Deadzone > 0f ? d.Deadzone : GamepadState.DefaultDeadzone);
                default:
                    // A numeric Kind with no matching member reaches here. It becomes a key
                    // binding on SDL_SCANCODE_UNKNOWN instead of failing the load.
                    return InputBinding.Key(SDL.SDL_Scancode.SDL_SCANCODE_UNKNOWN);
            }
        }
    }
}
