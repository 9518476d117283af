using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SDL2;
using static SDL2.SDL_mixer;
using ELVIRO.Interfaces;
using ELVIRO.Audio;

namespace ELVIRO
{
        /// <summary>
        /// The game's single sound system, reached through SoundManager.Instance or as an
        /// ISoundManager.
        ///
        /// Every sound is loaded once with QueueSound and is then known by the queue
        /// index that call returned. PlaySound, StopSound and the volume calls all take
        /// that index. Music is played the same way as any other sound.
        /// </summary>
        public class SoundManager : ISoundManager
        {
                // Returned when no device matches; stands for the system's default output.
                public const uint SystemDefaultDevice = unchecked((uint)-1);

                /// <summary>
                /// Created on first access. Building it subscribes to MixerAudio's finish and gain
                /// events.
                /// </summary>
                static SoundManager _instance;
                public static SoundManager Instance
                {
                        get
                        {
                                if (_instance == null)
                                {
                                        _instance = new SoundManager();
                                }
                                return _instance;
                        }
                }

                /// <summary>
                /// Guards _sounds and every Sound's fields, including from timer and thread-pool
                /// callbacks. _channelOwner is a concurrent dictionary because OnChannelFinished
                /// reads it on the audio thread without this lock.
                /// </summary>
                object _lock = new Object();

                /// <summary>
                /// A deviceidx of 0 passed to QueueSound means use this value, so device 0 itself
                /// is reached only by setting this property to 0.
                /// </summary>
                public uint DefaultDeviceIndex { get; set; } = SystemDefaultDevice;

                /// <summary>
                /// Buffer size, in frames, that the audio device is opened with.
                /// </summary>
                public static int AudioBufferSize
                {
                        get { return MixerAudio.BufferFrames; }
                        set { MixerAudio.BufferFrames = value; }
                }

                /// <summary>While set, PlaySound does nothing.</summary>
                public static bool Mute { get; set; }

                // Nothing raised this. It stays so existing subscribers still compile.
                [Obsolete("Never raised; use SoundStopped.")]
                public EventHandler<int> PlaybackStopped = delegate { };

                /// <summary>The sound on this queue index has finished playing. May be raised off the main thread.</summary>
                public EventHandler<int> SoundStopped = delegate { };

                /// <summary>One slot per QueueSound call, so the indexes this class has always handed out mean the same.</summary>
                private sealed class Sound
                {
                        /// <summary>
                        /// IntPtr.Zero for a slot queued without a file, and after Cleanup frees
                        /// it.
                        /// </summary>
                        public IntPtr Chunk;
                        public float Volume = 1f;
                        public bool Repeat;
                        public int RepeatDelay;        // milliseconds
                        public bool LoopsForever;      // started to loop until stopped
                        public int Channel = -1;       // the channel it is playing on, if any
                        /// <summary>
                        /// Measured once at queue time. PlaySound compares the repeat interval
                        /// against it.
                        /// </summary>
                        public TimeSpan Length;
                        public Timer RepeatTimer;
                }

                /// <summary>
                /// A sound's queue index is its position here. Slots are never removed singly;
                /// Cleanup clears them all, after which every earlier index is out of range and the
                /// indexers throw.
                /// </summary>
                private readonly List<Sound> _sounds = new List<Sound>();

                // Which queue index owns each channel, so ChannelFinished finds the sound.
                private readonly ConcurrentDictionary<int, int> _channelOwner =
                        new ConcurrentDictionary<int, int>();

                private SoundManager()
                {
                        MixerAudio.ChannelFinished += OnChannelFinished;
                        MixerAudio.MasterGainChanged += ReapplyVolumes;
                }

                // ------ devices ------

                /// <summary>
                /// The index of the first output device whose name contains the descriptor,
                /// or SystemDefaultDevice when none does.
                /// </summary>
                public uint FindAudioDevice(string descriptor)
                {
                        var names = MixerAudio.GetDeviceNames();

                        for (var i = 0; i < names.Count; i++)
                        {
                                // Case-insensitive substring match. The first matching name wins,
                                // so a short descriptor matches the earliest device containing it.
                                if (names[i].IndexOf(descriptor ?? string.Empty,
                                        StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                        return (uint)i;
                                }
                        }

                        return SystemDefaultDevice;
                }

                /// <summary>
                /// The names of the output devices.
                /// </summary>
                public List<string> GetAudioOutputDevices()
                {
                        return MixerAudio.GetDeviceNames();
                }

                // ------ volume ------

                /// <summary>The whole game's volume, 0 to 100.</summary>
                public void SetMasterVolume(uint deviceidx, float volume)
                {
                        // 0 to 100 becomes a gain of 0 to 1, so 75 sets 0.75. The value is not
                        // clamped here.
                        MixerAudio.MasterGain = volume / 100f;
                }

                public float GetMasterVolume(uint deviceidx)
                {
                        return MixerAudio.MasterGain * 100f;
                }

                [Obsolete("Renamed to SetMasterVolume in ELVIRO 3.0.")]
                public void SetMasterVolulme(uint deviceidx, float volume) => SetMasterVolume(deviceidx, volume);

                [Obsolete("Renamed to GetMasterVolume in ELVIRO 3.0.")]
                public float GetMasterVolulme(uint deviceidx) => GetMasterVolume(deviceidx);

                public bool GetMuted(uint deviceidx)
                {
                        return MixerAudio.Muted;
                }

                public void SetMuted(uint deviceidx, bool ismuted)
                {
                        MixerAudio.Muted = ismuted;
                }

                // The one place a chunk becomes a slot. Every QueueSound comes through here.
                int Add(IntPtr chunk)
                {
                        // Taken so concurrent queue calls each get their own index.
                        lock (_lock)
                        {
                                _sounds.Add(new Sound
                                {
                                        Chunk = chunk,
                                        Length = MixerAudio.ChunkLength(chunk),
                                });
                                return _sounds.Count - 1;
                        }
                }

                // ------ loading ------

                /// <summary>
                /// Queue a sound file on a given device and return the index it was queued on.
                /// </summary>
                public int QueueSound(string filename, uint deviceidx = 0)
                {
                        // The slot still takes an index. Playing it does nothing because
                        // StartLocked skips a zero chunk.
                        if (string.IsNullOrEmpty(filename))
                                return Add(IntPtr.Zero);   // an empty slot of its own, silent

                        // SDL_mixer loads chunks only onto an open device, so it is opened first.
                        MixerAudio.EnsureOpen(deviceidx == 0 ? DefaultDeviceIndex : deviceidx);
                        return Add(MixerAudio.LoadChunk(filename));
                }

                /// <summary>
                /// Queue a sound file and return the index it was queued on.
                /// </summary>
                /// <param name="filename">Path to the sound file.</param>
                public int QueueSound(string filename)
                {
                        if (string.IsNullOrEmpty(filename))
                                return Add(IntPtr.Zero);   // an empty slot of its own, silent

                        MixerAudio.EnsureOpen(DefaultDeviceIndex);
                        return Add(MixerAudio.LoadChunk(filename));
                }

                /// <summary>
                /// Queue a sound from a byte array.
                /// </summary>
                public int QueueSound(byte[] filedata, string filetype = "mp3", uint deviceidx = 0)
                {
                        MixerAudio.EnsureOpen(deviceidx == 0 ? DefaultDeviceIndex : deviceidx);
                        return Add(MixerAudio.LoadChunk(filedata, "a ." + filetype + " sound"));
                }

                /// <summary>
                /// Queue a sound from the game's own resources.
                /// </summary>
                public int QueueSound(ResourceInfo resource, string filetype = "mp3", uint deviceidx = 0)
                {
                        return QueueSound(ResourceLoader.LoadResourceBytes(resource), filetype, deviceidx);
                }

                /// <summary>
                /// Queue a sound from an unmanaged memory stream.
                /// </summary>
                public int QueueSound(UnmanagedMemoryStream filedata, string filetype = "mp3", uint deviceidx = 0)
                {
                        byte[] data;
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                                // Copies from the stream's current position to its end. The stream
                                // itself is left open.
                                filedata.CopyTo(memoryStream);
                                data = memoryStream.ToArray();
                        }

                        return QueueSound(data, filetype, deviceidx);
                }

                public float GetVolume(int queueIndex)
                {
                        lock (_lock)
                        {
                                return _sounds[queueIndex].Volume;
                        }
                }

        // ------ Mix_Volume ------

        /// <summary>Set the volume for a queued sound.</summary>
        public void SetVolume(int queueIndex, float value)
                {
                        // Clamped to 0..1: 1.3 becomes 1 and -0.2 becomes 0.
                        value = value < 0f ? 0f : value;
                        value = value > 1f ? 1f : value;

                        lock (_lock)
                        {
                                // An index never returned by QueueSound throws here.
                                var s = _sounds[queueIndex];
                                s.Volume = value;

                                // Applies to a sound already sounding, as Mix_Volume does by taking a
                                // channel as its argument rather than a chunk.
                                if (IsPlayingLocked(s))
                                {
                                        Mix_Volume(s.Channel, MixerAudio.ToMixVolume(value));
                                }
                        }
                }

                public TimeSpan GetLength(int queueIndex)
                {
                        lock (_lock)
                        {
                                return _sounds[queueIndex].Length;
                        }
                }

                // ------ Mix_Playing ------

                /// <summary>Whether this queue slot is sounding. One query about a channel — chunk identity keeps a reused channel honest.</summary>
                public bool IsPlaying(int queueIndex)
                {
                        lock (_lock)
                        {
                                return IsPlayingLocked(_sounds[queueIndex]);
                        }
                }
                // Mix_Playing is about a channel, so a chunk that started playing a little
                // later counts anyway. Mix_GetChunk says which chunk owns the channel now;
                // if it is this one, this sound is still sounding.
                static bool IsPlayingLocked(Sound s)
                {
                        // The cheap checks run first, so Mix_Playing and Mix_GetChunk are called
                        // only with an open device and a real channel.
                        return
                                MixerAudio.IsOpen &&
                                s.Chunk != IntPtr.Zero &&
                                s.Channel >= 0 &&
                                Mix_Playing(s.Channel) != 0 &&
                                Mix_GetChunk(s.Channel) == s.Chunk;
                }

                // ------ playing ------

                public void PlaySound(int queueIndex, bool repeat = false, int repeatintvl = 0)
                {
                        // Checked before the lock, so a muted call does not record the repeat
                        // settings either.
                        if (Mute)
                                return;

                        lock (_lock)
                        {
                                var s = _sounds[queueIndex];
                                // Stored before the still-playing check, so a call on a sounding
                                // slot still changes how it repeats when it next finishes.
                                s.Repeat = repeat;
                                s.RepeatDelay = repeatintvl;

                                // A sound that is still sounding is not restarted.
                                if (IsPlayingLocked(s))
                                        return;

                                CancelRepeatTimer(s);

                                // A repeat interval no longer than the track loops it; a longer one
                                // replays when the track ends, from ChannelFinished.
                                bool loopsForever = repeat && repeatintvl <= s.Length.TotalMilliseconds;
                                StartLocked(s, queueIndex, loopsForever ? -1 : 0);
                        }
                }

                // loops: 0 plays once, -1 loops until stopped.
                void StartLocked(Sound s, int queueIndex, int loops)
                {
                        // For a silent slot or a closed device nothing plays, and Channel keeps
                        // its old value.
                        if (s.Chunk == IntPtr.Zero || !MixerAudio.IsOpen)
                                return;

                        var channel = MixerAudio.PlayChunk(s.Chunk, loops);

                        // A negative channel means none was free. The play is skipped, not
                        // retried.
                        if (channel < 0)
                        {
                                Console.WriteLine($"Audio: no free channel for sound {queueIndex}: {Mix_GetError()}");
                                return;
                        }

                        s.Channel = channel;
                        s.LoopsForever = loops < 0;
                        // Overwrites any earlier owner of this channel, whose finish is then not
                        // reported.
                        _channelOwner[channel] = queueIndex;

                        // Per play, because the channels are reused and keep the volume they
                        // were last given.
                        Mix_Volume(channel, MixerAudio.ToMixVolume(s.Volume));
                }

                // ------ Mix_HaltChannel ------

                /// <summary>Stop this queue slot now, if it is playing.</summary>
                public void StopSound(int queueIndex)
                {
                        lock (_lock)
                        {
                                StopLocked(_sounds[queueIndex]);
                        }
                }

                public void StopAllSounds()
                {
                        lock (_lock)
                        {
                                foreach (var s in _sounds)
                                {
                                        StopLocked(s);
                                }
                        }
                }

                // A channel is halted only if it is still this sound's: Mix_HaltChannel
                // works on the current occupant and would take out whatever the channel
                // has become since. The repeat is switched off first, so the finish the
                // halt raises does not queue the sound again.
                static void StopLocked(Sound s)
                {
                        s.Repeat = false;
                        s.RepeatDelay = 0;
                        CancelRepeatTimer(s);

                        if (IsPlayingLocked(s))
                        {
                                Mix_HaltChannel(s.Channel);
                        }
                }

                static void CancelRepeatTimer(Sound s)
                {
                        s.RepeatTimer?.Dispose();
                        s.RepeatTimer = null;
                }

                // ------ Mix_FreeChunk ------

                // Each sound is stopped before its chunk is freed; the device is closed
                // afterwards if nothing else uses it.
                public void Cleanup()
                {
                        lock (_lock)
                        {
                                foreach (var s in _sounds)
                                {
                                        StopLocked(s);

                                        if (s.Chunk != IntPtr.Zero)
                                        {
                                                Mix_FreeChunk(s.Chunk);
                                                s.Chunk = IntPtr.Zero;
                                        }
                                }
                                _sounds.Clear();
                                // Cleared so finish callbacks still in flight find no owner and do
                                // nothing. New queue calls restart from index 0.
                                _channelOwner.Clear();
                        }

                        MixerAudio.CloseIfUnused();
                }

                // ------ callbacks ------

                private void ReapplyVolumes()
                {
                        // Runs when the master gain changes. Only channels still owned by their
                        // sound are touched; the others get their volume when next started.
                        lock (_lock)
                        {
                                foreach (var s in _sounds)
                                {
                                        if (IsPlayingLocked(s))
                                        {
                                                Mix_Volume(s.Channel, MixerAudio.ToMixVolume(s.Volume));
                                        }
                                }
                        }
                }

                // Called on the audio thread, so it does the minimum there: find the owner,
                // hand the rest to the thread pool.
                private void OnChannelFinished(int channel)
                {
                        // TryRemove makes each play's finish count once and ignores channels this
                        // class never started.
                        if (!_channelOwner.TryRemove(channel, out int queueIndex))
                                return;

                        // The handler and the repeat logic take _lock and call SDL_mixer, so they
                        // run on a pool thread instead of inside the callback.
                        ThreadPool.QueueUserWorkItem(_ => OnSoundFinished(queueIndex));
                }

                private void OnSoundFinished(int queueIndex)
                {
                        try
                        {
                                // Raised before the repeat check and outside the lock, so a
                                // handler may call StopSound to cancel the repeat.
                                SoundStopped(this, queueIndex);
                        }
                        catch (Exception e)
                        {
                                // Logged and swallowed so the repeat is still scheduled.
                                Console.WriteLine($"SoundStopped handler failed: {e.Message}");
                        }

                        lock (_lock)
                        {
                                // Cleanup may have emptied the list since the channel finished.
                                if (queueIndex >= _sounds.Count)
                                        return;

                                var s = _sounds[queueIndex];

                                // Stop and the forever loop come here as well as the real end, and
                                // both want the same answer.
                                if (!s.Repeat || s.LoopsForever || s.Chunk == IntPtr.Zero)
                                        return;

                                // The repeat interval counts from the start of the track, so the
                                // timer waits only for what is left of it after the track ended.
                                int gap = Math.Max(0, s.RepeatDelay -
                                       (int)s.Length.TotalMilliseconds);

                                // For a 5000 ms interval on a 3000 ms track the gap is 2000 ms.
                                // Any earlier timer is dropped so only one is pending.
                                CancelRepeatTimer(s);
                                // Fires once. Timeout.Infinite as the period stops it from
                                // repeating by itself.
                                s.RepeatTimer = new Timer(_ => RepeatNow(queueIndex),
                                       null, gap, Timeout.Infinite);
                        }
                }

                private void RepeatNow(int queueIndex)
                {
                        lock (_lock)
                        {
                                if (queueIndex >= _sounds.Count)
                                        return;

                                var s = _sounds[queueIndex];
                                // The timer is disposed from its own callback before any restart,
                                // so it cannot fire twice. The restart plays once, not looped, so
                                // its finish comes back through OnSoundFinished and arms the next
                                // round.
                                CancelRepeatTimer(s);

                                // StopSound cancels the timer before this can run; the checks
                                // here are for the timer that got away.
                                if (s.Repeat && !Mute && !IsPlayingLocked(s))
                                        StartLocked(s, queueIndex, 0);
                        }
                }
        }
}
