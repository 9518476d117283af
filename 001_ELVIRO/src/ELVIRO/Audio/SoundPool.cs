using System;
using System.Collections.Generic;
using System.IO;
using ELVIRO.Interfaces;

namespace ELVIRO
{
    /// <summary>
    /// A small pool of one-shot effects.
    ///
    /// A game adds each effect once, with the number of copies that may play at once,
    /// then just plays them by name.
    ///
    /// Failures are caught so a missing sound does not
    /// break the main loop — Enabled switches off on the first failure and every call
    /// after is a quiet no-op.
    /// </summary>
    public sealed class SoundPool
    {
        private sealed class Effect
        {
            /// <summary>
            /// Filled together with Volume only when every copy was queued; a failed or skipped add
            /// leaves both unset, and LoadedCount and Play treat that as "not loaded".
            /// </summary>
            public int[] Ids;     // SoundManager indexes, one per simultaneous copy
            /// <summary>
            /// Always in 0..Ids.Length-1. It only moves when a copy actually plays, so a call that
            /// finds every copy busy leaves it unchanged.
            /// </summary>
            public int Next;      // where the next copy starts looking for a free slot
            public float Volume;
        }

        private readonly ISoundManager _manager;
        /// <summary>
        /// Names are case-insensitive, so "Jump" and "jump" are the same effect, and adding one
        /// replaces the other.
        /// </summary>
        private readonly Dictionary<string, Effect> _effects = new Dictionary<string, Effect>(StringComparer.OrdinalIgnoreCase);

        /// <summary>False once sound has failed. Add, Play, StopAll and Shutdown then do nothing.</summary>
        public bool Enabled { get; private set; } = true;

        public SoundPool() : this(null) { }

        /// <param name="manager">For tests. Leave unset and the pool plays through SoundManager.Instance.</param>
        public SoundPool(ISoundManager manager)
        {
            _manager = manager;
        }

        /// <summary>How many names were added with their sound loaded. A failed add does not count.</summary>
        public int LoadedCount
        {
            get
            {
                int n = 0;
                foreach (var e in _effects.Values)
                {
                    if (e.Ids != null) n++;
                }
                return n;
            }
        }

        private ISoundManager Manager
        {
            // Resolved on every use, so without an injected manager each call goes to whatever
            // SoundManager.Instance is at that moment.
            get { return _manager ?? SoundManager.Instance; }
        }

        /// <summary>
        /// Queue one sound, copies times over, each at volume. A second add under the
        /// same name replaces what was there, so Add can be called before each level.
        /// If sound is already off the name is recorded as empty, so a later Play is a
        /// quiet no-op rather than an error.
        /// </summary>
        public bool Add(string name, string file, int copies = 1, float volume = 1f)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("An effect needs a name.", nameof(name));
            if (string.IsNullOrWhiteSpace(file))
                throw new ArgumentException("An effect needs a file.", nameof(file));
            if (copies < 1)
                throw new ArgumentOutOfRangeException(nameof(copies), copies, "At least one copy is needed.");

            // Once sound is off nothing is queued. The name is still recorded, so a later Play of
            // it returns false instead of throwing.
            if (!Enabled)
            {
                _effects[name] = new Effect();
                return false;
            }

            // A missing file affects only this name: Enabled stays true and the other effects keep
            // playing.
            if (!File.Exists(file))
            {
                Console.WriteLine($"Sound '{name}' skipped: file not found: {file}");
                _effects[name] = new Effect();
                return false;
            }

            try
            {
                // Clamped to 0..1, for example 1.5 becomes 1 and -0.2 becomes 0.
                float v = volume < 0f ? 0f : (volume > 1f ? 1f : volume);
                var ids = new int[copies];
                for (int i = 0; i < copies; i++)
                {
                    ids[i] = Manager.QueueSound(file);
                    Manager.SetVolume(ids[i], v);
                }
                // The entry is replaced only after every copy has been queued. A throw partway
                // through the loop stores an empty entry instead.
                _effects[name] = new Effect { Ids = ids, Volume = v };
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine($"Sound is off: {e.Message}");
                // Any exception from the manager switches the pool off, and nothing in this class
                // switches it back on.
                Enabled = false;
                _effects[name] = new Effect();
                return false;
            }
        }

        /// <summary>
        /// Queue one sound straight from audio bytes, for a sound that lives in the program
        /// rather than in a file.
        /// </summary>
        public bool Add(string name, byte[] data, string fileType, int copies = 1, float volume = 1f)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("An effect needs a name.", nameof(name));
            if (copies < 1)
                throw new ArgumentOutOfRangeException(nameof(copies), copies, "At least one copy is needed.");

            if (!Enabled)
            {
                _effects[name] = new Effect();
                return false;
            }

            if (data == null || data.Length == 0)
            {
                Console.WriteLine($"Sound '{name}' skipped: no data.");
                _effects[name] = new Effect();
                return false;
            }

            try
            {
                float v = volume < 0f ? 0f : (volume > 1f ? 1f : volume);
                var ids = new int[copies];
                for (int i = 0; i < copies; i++)
                {
                    // A null or empty fileType is passed to the manager as "sound".
                    ids[i] = Manager.QueueSound(data, string.IsNullOrEmpty(fileType) ? "sound" : fileType);
                    Manager.SetVolume(ids[i], v);
                }
                _effects[name] = new Effect { Ids = ids, Volume = v };
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine($"Sound is off: {e.Message}");
                Enabled = false;
                _effects[name] = new Effect();
                return false;
            }
        }

        /// <summary>Play a sound at its own volume.</summary>
        public bool Play(string name)
        {
            return Play(name, 1f);
        }

        /// <summary>Play a sound, scaled by volume (0 to 1) on top of the one it was added at.</summary>
        public bool Play(string name, float volume)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));

            // An unknown name throws only while sound is on. Once it is off, unknown names fall
            // through to the check below and return false.
            if (!_effects.TryGetValue(name, out var e) && Enabled)
                throw new ArgumentException($"No sound named '{name}' was added to this pool.", nameof(name));

            // !Enabled is tested first. For an unknown name e is null here, and the check never
            // reaches e.Ids.
            if (!Enabled || e.Ids == null)
                return false;

            volume = volume < 0f ? 0f : (volume > 1f ? 1f : volume);

            // Skip silent calls before anything changes.
            if (volume <= 0f)
                return false;

            try
            {
                int n = e.Ids.Length;

                // Walk the copies from where the last one started and play the first that
                // is free. When every copy is still sounding, nothing plays.
                for (int k = 0; k < n; k++)
                {
                    int slot = (e.Next + k) % n;
                    int id = e.Ids[slot];
                    if (!Manager.IsPlaying(id))
                    {
                        // Rotating the start spreads plays across the copies. With 3 copies,
                        // playing slot 1 sets Next to 2.
                        e.Next = (slot + 1) % n;
                        // The play volume multiplies the added volume. Added at 0.5 and played at
                        // 0.6 gives 0.3.
                        Manager.SetVolume(id, e.Volume * volume);
                        Manager.PlaySound(id);
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Sound stopped working: {ex.Message}");
                Enabled = false;
                return false;
            }
        }

        /// <summary>Stop everything that is sounding. Normally pause calls this.</summary>
        public void StopAll()
        {
            // Unlike Add and Play, a failure here is only logged and leaves sound on.
            if (!Enabled) return;
            try
            {
                Manager.StopAllSounds();
            }
            catch (Exception e)
            {
                Console.WriteLine($"Sound stop: {e.Message}");
            }
        }

        /// <summary>
        /// Stop every sound, free what the sound manager loaded, and switch the pool off.
        /// </summary>
        public void Shutdown()
        {
            if (Enabled)
            {
                try
                {
                    Manager.StopAllSounds();
                    (Manager as SoundManager)?.Cleanup();
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Sound shutdown: {e.Message}");
                }
            }

            // Set even when stopping failed. Because the names are cleared too, any Play after
            // Shutdown returns false rather than throwing.
            Enabled = false;
            _effects.Clear();
        }
    }
}
