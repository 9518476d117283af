namespace ELVIRO.Audio
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using SDL2;

    /// <summary>
    /// The single SDL2_mixer state for the whole process.
    /// </summary>
    internal static class MixerAudio
    {
        /// <summary><see cref="SoundManager"/> device index for the system default.</summary>
        public const uint SystemDefaultDevice = 4294967295u;

        private const int RequestedFrequency = 48000;
        private const int RequestedChannels = 2;

        /// <summary>Default mixer buffer in frames (42.7 ms at 48 kHz).</summary>
        public const int DefaultBufferFrames = 2048;

        /// <summary>Environment variable that overrides <see cref="BufferFrames"/>, for
        /// instance <c>MELLATRA_AUDIO_BUFFER=8192</c>. It is read when the device opens.</summary>
        public const string BufferEnvironmentVariable = "MELLATRA_AUDIO_BUFFER";

        /// <summary>Permit the device to use a different frequency than requested.</summary>
        private const int AllowFrequencyChange = 0x01;

        private const int InitialChannels = 32;
        private const int ChannelGrowth = 16;

        /// <summary>SDL2_mixer's ceiling on simultaneously mixed channels.</summary>
        private const int MaxChannels = 256;

        private const int FloatFormatFlag = 0x0100;
        private const int BigEndianFormatFlag = 0x1000;
        private const int SignedFormatFlag = 0x8000;

        /// <summary>Reservation state per channel index; a released channel is handed out
        /// again before a new one is added.</summary>
        private static readonly List<bool> Reserved = new List<bool>();

        private static readonly object Sync = new object();

        private static bool _open;
        private static uint _openedDevice;
        private static bool _warnedAboutDevice;
        /// <summary>
        /// Held in a field so the native mixer's callback pointer stays alive.
        /// </summary>
        private static SDL_mixer.ChannelFinishedDelegate _channelFinished;
        private static float _masterGain = 1.0f;
        private static bool _muted;

        /// <summary>True while the mixer has the audio device open.</summary>
        public static bool IsOpen { get { return _open; } }

        /// <summary>True while background music is loaded, so the device must stay open.</summary>
        public static bool MusicLoaded { get; set; }

        /// <summary>Output frequency of the open device, in Hz.</summary>
        public static int Frequency { get; private set; }

        /// <summary>SDL audio format of the open device.</summary>
        public static ushort Format { get; private set; }

        /// <summary>Output channel count of the open device.</summary>
        public static int Channels { get; private set; }

        /// <summary>Requested mixer buffer in frames.</summary>
        public static int BufferFrames { get; set; } = DefaultBufferFrames;

        /// <summary>Buffer size to request: <see cref="BufferFrames"/> or the environment
        /// override, rounded up to a power of two between 256 and 16384.</summary>
        public static int EffectiveBufferFrames
        {
            get
            {
                int requested = BufferFrames;
                string value = System.Environment.GetEnvironmentVariable(BufferEnvironmentVariable);
                int fromEnvironment;
                // A parsable environment value wins over BufferFrames; anything else is ignored.
                if (!string.IsNullOrWhiteSpace(value) && int.TryParse(value.Trim(), out fromEnvironment))
                {
                    requested = fromEnvironment;
                }

                // Clamped, then rounded up to a power of two. Example: 3000 gives 4096, 100 gives
                // 256, 20000 gives 16384.
                requested = System.Math.Max(256, System.Math.Min(16384, requested));
                int frames = 256;
                while (frames < requested)
                {
                    frames *= 2;
                }

                return frames;
            }
        }

        /// <summary>Buffer size in frames requested when the device was opened.</summary>
        public static int OpenedBufferFrames { get; private set; }

        /// <summary>Name of the open device.</summary>
        public static string DeviceName { get; private set; } = "(not open)";

        /// <summary>
        /// The low byte of an SDL format is its bit depth. When Format is 0, BytesPerFrame is 0,
        /// and callers treat that as "no device".
        /// </summary>
        public static int BytesPerSample { get { return (Format & 0xff) / 8; } }
        public static int BytesPerFrame { get { return BytesPerSample * Channels; } }

        /// <summary>Called on the audio thread when a channel stops playing.</summary>
        public static event System.Action<int> ChannelFinished;

        /// <summary>Raised when <see cref="MasterGain"/> or <see cref="Muted"/> changes, so
        /// every channel and streamed source can re-apply its own volume.</summary>
        public static event System.Action MasterGainChanged;

        /// <summary>Master output volume in [0, 1], multiplied into every loaded sound.</summary>
        public static float MasterGain
        {
            get { return _masterGain; }
            set
            {
                _masterGain = value < 0f ? 0f : value > 1f ? 1f : value;
                // The handler is copied first, so an unsubscribe between the check and the call
                // cannot null it. Handlers run synchronously on the setter's thread.
                var changed = MasterGainChanged;
                if (changed != null)
                {
                    changed();
                }
            }
        }

        public static bool Muted
        {
            get { return _muted; }
            set
            {
                _muted = value;
                var changed = MasterGainChanged;
                if (changed != null)
                {
                    changed();
                }
            }
        }

        /// <summary>SDL2_mixer volume (0..<see cref="SDL_mixer.MIX_MAX_VOLUME"/>) for a gain in [0, 1].</summary>
        public static int ToMixVolume(float gain)
        {
            // Example: gain 0.5 with master 0.8 gives 0.4 * 128 = 51.2, stored as 51. Muted always
            // gives 0.
            int mixVolume = (int)System.Math.Round(gain * (_muted ? 0f : _masterGain) * SDL_mixer.MIX_MAX_VOLUME);
            return mixVolume < 0 ? 0 : (mixVolume > SDL_mixer.MIX_MAX_VOLUME ? SDL_mixer.MIX_MAX_VOLUME : mixVolume);
        }

        public static List<string> GetDeviceNames()
        {
            EnsureSdlAudio();
            // 0 asks for playback devices, not capture devices.
            int count = SDL.SDL_GetNumAudioDevices(0);
            var names = new List<string>();
            for (int i = 0; i < count; i++)
            {
                // Null names become empty strings, so list indices stay aligned with device
                // indices.
                names.Add(SDL.SDL_GetAudioDeviceName(i, 0) ?? string.Empty);
            }

            return names;
        }

        /// <summary>Opens the single process-wide output device. Later callers share it;
        /// a request for a different device is ignored with a one-time warning.</summary>
        public static void EnsureOpen(uint deviceIndex)
        {
            lock (Sync)
            {
                // Once open, the device stays fixed until CloseIfUnused closes it.
                if (_open)
                {
                    if (deviceIndex != _openedDevice && !_warnedAboutDevice)
                    {
                        _warnedAboutDevice = true;
                        System.Console.WriteLine("Audio: already playing on " + DeviceName + "; SDL2_mixer uses one output device, so device " + deviceIndex + " is ignored.");
                    }

                    return;
                }

                EnsureSdlAudio();
                SDL_mixer.Mix_Init(SDL_mixer.MIX_INIT_FLAC | SDL_mixer.MIX_INIT_MP3 | SDL_mixer.MIX_INIT_OGG);

                string deviceName = null;
                if (deviceIndex != SystemDefaultDevice)
                {
                    int count = SDL.SDL_GetNumAudioDevices(0);
                    // An out-of-range index falls back to a null name, which opens the system
                    // default.
                    if (deviceIndex < count)
                    {
                        deviceName = SDL.SDL_GetAudioDeviceName((int)deviceIndex, 0);
                    }
                    else
                    {
                        System.Console.WriteLine("Audio: device " + deviceIndex + " does not exist (" + count + " found); using the system default.");
                    }
                }

                int bufferFrames = EffectiveBufferFrames;
                if (SDL_mixer.Mix_OpenAudioDevice(RequestedFrequency, SDL_mixer.AUDIO_S16SYS, RequestedChannels, bufferFrames, deviceName, AllowFrequencyChange) < 0)
                {
                    throw new System.InvalidOperationException("Could not open the audio device " + (deviceName ?? "(system default)") + ": " + SDL_mixer.Mix_GetError());
                }

                int frequency;
                ushort format;
                int channels;
                // The opened format can differ from the request, so all conversions use these
                // queried values.
                SDL_mixer.Mix_QuerySpec(out frequency, out format, out channels);
                Frequency = frequency;
                Format = format;
                Channels = channels;
                DeviceName = deviceName ?? "(system default)";
                OpenedBufferFrames = bufferFrames;
                SDL_mixer.Mix_AllocateChannels(InitialChannels);
                _channelFinished = OnChannelFinished;
                SDL_mixer.Mix_ChannelFinished(_channelFinished);

                // Marked open last, so a failed open leaves the mixer closed for a later retry.
                _openedDevice = deviceIndex;
                _open = true;
            }
        }

        /// <summary>Closes the device if no channel is reserved and no music is loaded.</summary>
        public static void CloseIfUnused()
        {
            lock (Sync)
            {
                // Any reserved channel or loaded music keeps the device open.
                if (!_open || Reserved.Contains(true) || MusicLoaded)
                {
                    return;
                }

                // Channels are halted while the callback is still attached, so ChannelFinished
                // reports each channel that was still playing. Only then is the callback detached
                // and the device closed.
                SDL_mixer.Mix_HaltChannel(-1);
                SDL_mixer.Mix_ChannelFinished(null);
                SDL_mixer.Mix_CloseAudio();
                SDL_mixer.Mix_Quit();

                _channelFinished = null;
                _open = false;
                // Reset so that the next open can warn about a different device once again.
                _warnedAboutDevice = false;
                DeviceName = "(not open)";
            }
        }

        /// <summary>Plays a chunk on the first immediately free general-pool channel.
        /// Returns the channel, or -1 where none could be found or created.</summary>
        public static int PlayChunk(nint chunk, int loops)
        {
            // Channel -1 picks the first free channel outside the reserved block.
            int channel = SDL_mixer.Mix_PlayChannelTimed(-1, chunk, loops, -1);
            if (channel >= 0)
            {
                return channel;
            }

            lock (Sync)
            {
                // Passing -1 queries the current count without changing it.
                int allocated = SDL_mixer.Mix_AllocateChannels(-1);
                if (allocated >= MaxChannels)
                {
                    return -1;
                }

                // Grows in steps of 16 up to 256. Example: 32 becomes 48. The retry below can
                // still return -1.
                SDL_mixer.Mix_AllocateChannels(Math.Min(allocated + ChannelGrowth, MaxChannels));
            }

            return SDL_mixer.Mix_PlayChannelTimed(-1, chunk, loops, -1);
        }

        /// <summary>Reserves the lowest free channel for exclusive use, keeping it out of the
        /// shared pool. Pair every call with <see cref="ReleaseChannel"/>.</summary>
        public static int ReserveChannel()
        {
            lock (Sync)
            {
                // The lowest released index is reused before the list grows.
                int channel = Reserved.IndexOf(false);
                if (channel < 0)
                {
                    channel = Reserved.Count;
                    Reserved.Add(true);
                }
                else
                {
                    Reserved[channel] = true;
                }

                ApplyReservations();
                return channel;
            }
        }

        /// <summary>Returns a reserved channel to the shared pool and trims the reservations
        /// beyond the highest channel still reserved.</summary>
        public static void ReleaseChannel(int channel)
        {
            lock (Sync)
            {
                if (channel >= 0 && channel < Reserved.Count)
                {
                    Reserved[channel] = false;
                }

                ApplyReservations();
            }
        }

        private static void ApplyReservations()
        {
            // Trims trailing unreserved entries. Example: [T,F,T,F,F] gives bound 3 and leaves
            // [T,F,T].
            int bound = Reserved.LastIndexOf(true) + 1;
            while (Reserved.Count > bound)
            {
                Reserved.RemoveAt(Reserved.Count - 1);
            }

            // Keeps at least InitialChannels general channels above the reserved block. The count
            // only grows here.
            if (SDL_mixer.Mix_AllocateChannels(-1) < bound + InitialChannels)
            {
                SDL_mixer.Mix_AllocateChannels(bound + InitialChannels);
            }

            // Channels 0 to bound-1 are reserved as a block. A released channel below the highest
            // reservation stays out of the general pool until ReserveChannel hands it out again.
            SDL_mixer.Mix_ReserveChannels(bound);
        }

        /// <summary>Decodes a sound file from disk.</summary>
        public static nint LoadChunk(string filename)
        {
            // Checked up front so a missing file raises FileNotFoundException rather than a
            // generic IOException.
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("Sound file not found.", filename);
            }

            nint rw = SDL_mixer.SDL_RWFromFile(filename, "rb");
            if (rw == System.IntPtr.Zero)
            {
                throw new System.IO.IOException("Could not open '" + filename + "': " + SDL_mixer.Mix_GetError());
            }

            // The 1 passes the RWops to the loader to close.
            nint chunk = SDL_mixer.Mix_LoadWAV_RW(rw, 1);
            if (chunk == System.IntPtr.Zero)
            {
                throw new System.NotSupportedException("Could not decode '" + filename + "': " + SDL_mixer.Mix_GetError());
            }

            return chunk;
        }

        /// <summary>Decodes a sound from memory, for assets packed into the executable.</summary>
        public static nint LoadChunk(byte[] data, string description)
        {
            if (data == null || data.Length == 0)
            {
                throw new System.NotSupportedException("Sound data for " + description + " is empty.");
            }

            // The chunk copies the data itself before this method returns.
            GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                // The array is pinned because native code reads it through this pointer while
                // decoding.
                nint rw = SDL_mixer.SDL_RWFromConstMem(pin.AddrOfPinnedObject(), data.Length);
                if (rw == System.IntPtr.Zero)
                {
                    throw new System.NotSupportedException("Could not read " + description + ": " + SDL_mixer.Mix_GetError());
                }

                nint chunk = SDL_mixer.Mix_LoadWAV_RW(rw, 1);
                if (chunk == System.IntPtr.Zero)
                {
                    throw new System.NotSupportedException("Could not decode " + description + ": " + SDL_mixer.Mix_GetError());
                }

                return chunk;
            }
            finally
            {
                pin.Free();
            }
        }

        /// <summary>Length of a loaded chunk at the currently open output format, so it can
        /// be compared with the clock a player reports.</summary>
        public static System.TimeSpan ChunkLength(nint chunk)
        {
            if (chunk == System.IntPtr.Zero || BytesPerFrame <= 0 || Frequency <= 0)
            {
                return System.TimeSpan.Zero;
            }

            var native = Marshal.PtrToStructure<SDL_mixer.Mix_Chunk>(chunk);
            // Whole frames only. Example: 192000 bytes at 4 bytes per frame and 48000 Hz gives
            // 48000 frames, which is 1 second.
            double frames = native.alen / (uint)BytesPerFrame;
            return System.TimeSpan.FromSeconds(frames / Frequency);
        }

        /// <summary>
        /// Converts a loaded chunk in the open output format into mono float samples by
        /// averaging its channels.
        /// </summary>
        public static float[] ChunkToMono(nint chunk)
        {
            var native = Marshal.PtrToStructure<SDL_mixer.Mix_Chunk>(chunk);
            int sampleSize = BytesPerSample;
            int frameSize = BytesPerFrame;
            // A partial trailing frame is dropped. With no device open, the result is empty.
            int frames = frameSize > 0 ? (int)(native.alen / (uint)frameSize) : 0;
            byte[] data = new byte[frames * frameSize];
            if (data.Length > 0)
            {
                Marshal.Copy(native.abuf, data, 0, data.Length);
            }

            float[] samples = new float[frames];
            ushort format = Format;
            int channels = Channels;
            for (int frame = 0; frame < frames; frame++)
            {
                float mixed = 0f;
                int frameOffset = frame * frameSize;
                for (int channel = 0; channel < channels; channel++)
                {
                    mixed += DecodeSample(data, frameOffset + channel * sampleSize, format);
                }

                // Channels are averaged. Example: stereo 0.5 and -0.1 give 0.2.
                samples[frame] = mixed / channels;
            }

            return samples;
        }

        /// <summary>Decodes one sample in any of the formats SDL audio uses, normalised to [-1, 1].</summary>
        public static float DecodeSample(byte[] buffer, int offset, ushort format)
        {
            int bits = format & 0xff;
            bool isFloat = (format & FloatFormatFlag) != 0;
            bool bigEndian = (format & BigEndianFormatFlag) != 0;
            bool signed = (format & SignedFormatFlag) != 0;

            switch (bits)
            {
                case 8:
                    // Unsigned 8-bit audio centres on 128.
                    return signed ? (sbyte)buffer[offset] / 128f : (buffer[offset] - 128) / 128f;
                case 16:
                {
                    int raw = bigEndian ? (buffer[offset] << 8) | buffer[offset + 1] : buffer[offset] | (buffer[offset + 1] << 8);
                    // Dividing by 32768 maps -32768 exactly to -1.
                    return signed ? (short)raw / 32768f : (raw - 32768) / 32768f;
                }
                case 32:
                {
                    int raw = bigEndian
                        ? (buffer[offset] << 24) | (buffer[offset + 1] << 16) | (buffer[offset + 2] << 8) | buffer[offset + 3]
                        : buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24);
                    if (isFloat)
                    {
                        return BitConverter.Int32BitsToSingle(raw);
                    }

                    return raw / 2147483648f;
                }
                default:
                    // Unknown widths decode as silence.
                    return 0f;
            }
        }

        /// <summary>Encodes one float sample, clamped to [-1, 1], into SDL audio format.</summary>
        public static void EncodeSample(byte[] buffer, int offset, float value, ushort format)
        {
            // Clamped before scaling so the integer casts below stay in range.
            if (value > 1f)
            {
                value = 1f;
            }
            else if (value < -1f)
            {
                value = -1f;
            }

            int bits = format & 0xff;
            bool isFloat = (format & FloatFormatFlag) != 0;
            bool bigEndian = (format & BigEndianFormatFlag) != 0;
            bool signed = (format & SignedFormatFlag) != 0;

            switch (bits)
            {
                case 8:
                    // Scaling by 127 keeps +1 and -1 inside a byte.
                    buffer[offset] = signed ? (byte)(sbyte)(value * 127f) : (byte)(value * 127f + 128f);
                    break;
                case 16:
                {
                    // Unsigned 16-bit is offset by 32768. Example: 0.0 encodes as 32768.
                    int sample = signed ? (short)(value * 32767f) : (int)(value * 32767f + 32768f);
                    if (bigEndian)
                    {
                        buffer[offset] = (byte)(sample >> 8);
                        buffer[offset + 1] = (byte)sample;
                    }
                    else
                    {
                        buffer[offset] = (byte)sample;
                        buffer[offset + 1] = (byte)(sample >> 8);
                    }

                    break;
                }
                case 32:
                {
                    // Float formats store the raw IEEE bits; integer formats scale by 2^31 - 1.
                    int sample = isFloat ? BitConverter.SingleToInt32Bits(value) : (int)(value * 2147483647.0);
                    if (bigEndian)
                    {
                        buffer[offset] = (byte)(sample >> 24);
                        buffer[offset + 1] = (byte)(sample >> 16);
                        buffer[offset + 2] = (byte)(sample >> 8);
                        buffer[offset + 3] = (byte)sample;
                    }
                    else
                    {
                        buffer[offset] = (byte)sample;
                        buffer[offset + 1] = (byte)(sample >> 8);
                        buffer[offset + 2] = (byte)(sample >> 16);
                        buffer[offset + 3] = (byte)(sample >> 24);
                    }

                    break;
                }
            }
        }

        private static void EnsureSdlAudio()
        {
            // Audio is started only when no one has initialised it yet.
            if ((SDL.SDL_WasInit(SDL.SDL_INIT_AUDIO) & SDL.SDL_INIT_AUDIO) == 0)
            {
                if (SDL.SDL_InitSubSystem(SDL.SDL_INIT_AUDIO) < 0)
                {
                    throw new System.InvalidOperationException("Could not start SDL audio: " + SDL.SDL_GetError());
                }
            }
        }

        private static void OnChannelFinished(int channel)
        {
            // The handler is copied so a concurrent unsubscribe cannot null it mid-call.
            var handler = ChannelFinished;
            if (handler == null)
            {
                return;
            }

            try
            {
                handler(channel);
            }
            catch
            {
                // Never let an exception cross back into native audio code.
            }
        }
    }
}
