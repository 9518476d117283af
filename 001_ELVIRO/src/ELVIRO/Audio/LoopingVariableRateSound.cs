/*
 * Plays a decoded sound file as an endless loop whose pitch and speed follow PlaybackRate. The
 * constructor decodes the file into mono floats through MixerAudio and wraps a zeroed native
 * buffer as a raw chunk on a reserved channel. When Play loops that chunk forever, FillChannel
 * runs as the channel's effect on the audio thread and overwrites each buffer with linearly
 * interpolated samples. Stop also writes _readPosition, and volume is re-applied on every
 * MasterGainChanged. Dispose releases the channel, chunk and native memory.
 */
namespace ELVIRO.Audio
{
    /// <summary>
    /// An endless sound played at a variable rate. A silent chunk loops on a reserved mixer
    /// channel, and an effect attached to that channel fills every buffer from the decoded sound.
    /// </summary>
    public sealed class LoopingVariableRateSound : System.IDisposable
    {
        /// <summary>
        /// Length of the silent chunk; the zeros are heard only where FillChannel writes nothing.
        /// </summary>
        private const int SilenceFrames = 4096;

        private readonly float[] _samples;
        private readonly int _channel;
        private readonly nint _silenceBuffer;
        private readonly nint _silenceChunk;
        /// <summary>
        /// Kept in fields so the delegates passed to native code stay alive for as long as the
        /// effect is registered.
        /// </summary>
        private readonly SDL2.SDL_mixer.Mix_EffectFunc_t _effect;
        private readonly SDL2.SDL_mixer.Mix_EffectDone_t _effectDone;
        /// <summary>
        /// The stored instance is the one Dispose unsubscribes.
        /// </summary>
        private readonly System.Action _onMasterGainChanged;
        /// <summary>
        /// Fractional index into _samples, advanced by PlaybackRate per output frame and kept below
        /// the sample count by a modulo.
        /// </summary>
        private double _readPosition;
        private bool _disposed;
        /// <summary>
        /// Grown only when a callback asks for more than before, so steady playback allocates
        /// nothing on the audio thread.
        /// </summary>
        private byte[] _scratch = new byte[0];
        private short[] _scratch16 = new short[0];
        /// <summary>
        /// Volatile because the setter runs on the caller's thread while FillChannel reads it on
        /// the audio thread.
        /// </summary>
        private volatile float _playbackRate = 1f;
        private float _volume = 1f;

        public LoopingVariableRateSound(string filename)
        {
            if (filename == null)
            {
                throw new System.ArgumentNullException("filename");
            }

            // The device must be open first, because ChunkToMono decodes using the open device's
            // Format and Channels.
            MixerAudio.EnsureOpen(SoundManager.Instance.DefaultDeviceIndex);
            nint chunk = MixerAudio.LoadChunk(filename);
            try
            {
                _samples = MixerAudio.ChunkToMono(chunk);
            }
            finally
            {
                // Runs even if conversion throws; only the float copy is kept.
                SDL2.SDL_mixer.Mix_FreeChunk(chunk);
            }

            if (_samples.Length < 2)
            {
                throw new System.InvalidOperationException("'" + filename + "' decoded to " + _samples.Length + " samples; a loop needs at least 2.");
            }

            int silenceBytes = SilenceFrames * MixerAudio.BytesPerFrame;
            _silenceBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(silenceBytes);
            // AllocHGlobal memory is not zeroed, so a zeroed managed array is copied in to make
            // the chunk silent.
            System.Runtime.InteropServices.Marshal.Copy(new byte[silenceBytes], 0, _silenceBuffer, silenceBytes);
            // The chunk refers to this buffer rather than a copy, which is why Dispose frees the
            // chunk before the buffer.
            _silenceChunk = SDL2.SDL_mixer.Mix_QuickLoad_RAW(_silenceBuffer, (uint)silenceBytes);
            if (_silenceChunk == System.IntPtr.Zero)
            {
                // Freed here because the constructor throws and Dispose will never run.
                System.Runtime.InteropServices.Marshal.FreeHGlobal(_silenceBuffer);
                throw new System.InvalidOperationException("Could not create the loop's channel buffer: " + SDL2.SDL_mixer.Mix_GetError());
            }

            // A reserved channel is never picked by PlayChunk's general-pool search.
            _channel = MixerAudio.ReserveChannel();
            _effect = FillChannel;
            // The mixer requires a done callback; nothing needs cleaning when the effect ends.
            _effectDone = delegate(int effectChannel, nint userData)
            {
            };
            _onMasterGainChanged = ApplyVolume;
            MixerAudio.MasterGainChanged += _onMasterGainChanged;
            ApplyVolume();
        }

        /// <summary>Playback rate multiplier (1.0 = source speed, 2.0 = double speed, at least 0.01).</summary>
        public float PlaybackRate
        {
            get { return _playbackRate; }
            // Only a lower bound is applied; for example, 0 becomes 0.01, so the read position
            // advances one source sample every 100 output frames.
            set { _playbackRate = value < 0.01f ? 0.01f : value; }
        }

        /// <summary>Volume from 0.0 to 1.0.</summary>
        public float Volume
        {
            get { return _volume; }
            set
            {
                // Clamped to [0, 1]; for example, 1.5 becomes 1, then it is scaled by master gain
                // in ToMixVolume.
                _volume = value < 0f ? 0f : value > 1f ? 1f : value;
                ApplyVolume();
            }
        }

        /// <summary>Live mixer state, for diagnosing device and buffer support.</summary>
        public string Diagnostics
        {
            get
            {
                // The channel counts as playing only while it still holds this loop's silent
                // chunk.
                bool playing = !_disposed
                    && SDL2.SDL_mixer.Mix_Playing(_channel) != 0
                    && SDL2.SDL_mixer.Mix_GetChunk(_channel) == _silenceChunk;
                bool paused = playing && SDL2.SDL_mixer.Mix_Paused(_channel) != 0;
                return string.Format(
                    "samples={0} outputRate={1}Hz format=0x{2:X4} channels={3} buffer={4} device=\"{5}\" mixerChannel={6} state={7} volume={8} rate={9}",
                    _samples.Length, MixerAudio.Frequency, MixerAudio.Format, MixerAudio.Channels,
                    MixerAudio.OpenedBufferFrames, MixerAudio.DeviceName, _channel,
                    paused ? "Paused" : playing ? "Playing" : "Stopped", _volume, _playbackRate);
            }
        }

        public void Play()
        {
            if (_disposed)
            {
                return;
            }

            // Resuming instead of restarting keeps the read position and avoids registering the
            // effect a second time.
            bool alreadyPlaying = SDL2.SDL_mixer.Mix_Playing(_channel) != 0 && SDL2.SDL_mixer.Mix_GetChunk(_channel) == _silenceChunk;
            if (alreadyPlaying)
            {
                if (SDL2.SDL_mixer.Mix_Paused(_channel) != 0)
                {
                    SDL2.SDL_mixer.Mix_Resume(_channel);
                }

                return;
            }

            // Loops of -1 repeat forever and ticks of -1 set no time limit.
            if (SDL2.SDL_mixer.Mix_PlayChannelTimed(_channel, _silenceChunk, -1, -1) < 0)
            {
                throw new System.InvalidOperationException("Could not start the loop: " + SDL2.SDL_mixer.Mix_GetError());
            }
            // Registered after each start because halting a channel drops its effects; on failure
            // the channel is halted so silence does not loop without its effect.
            if (SDL2.SDL_mixer.Mix_RegisterEffect(_channel, _effect, _effectDone, System.IntPtr.Zero) == 0)
            {
                SDL2.SDL_mixer.Mix_HaltChannel(_channel);
                throw new System.InvalidOperationException("Could not attach the loop to its channel: " + SDL2.SDL_mixer.Mix_GetError());
            }

            ApplyVolume();
        }

        public void Pause()
        {
            if (!_disposed)
            {
                SDL2.SDL_mixer.Mix_Pause(_channel);
            }
        }

        public void Stop()
        {
            if (!_disposed)
            {
                SDL2.SDL_mixer.Mix_HaltChannel(_channel);
                // Pause keeps the position; Stop rewinds, so the next Play starts from the first
                // sample.
                _readPosition = 0.0;
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Set first so ApplyVolume and the public methods become no-ops from here on.
            _disposed = true;
            MixerAudio.MasterGainChanged -= _onMasterGainChanged;
            // Halting comes before releasing the channel and freeing the chunk and its buffer, so
            // the mixer no longer reads them.
            SDL2.SDL_mixer.Mix_HaltChannel(_channel);
            MixerAudio.ReleaseChannel(_channel);
            SDL2.SDL_mixer.Mix_FreeChunk(_silenceChunk);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(_silenceBuffer);
        }

        private void ApplyVolume()
        {
            if (!_disposed)
            {
                SDL2.SDL_mixer.Mix_Volume(_channel, MixerAudio.ToMixVolume(_volume));
            }
        }

        /// <summary>Repeats the decoded sound in the current output format with linear resampling.</summary>
        private void FillChannel(int channel, nint stream, int length, nint userData)
        {
            try
            {
                int sampleBytes = MixerAudio.BytesPerSample;
                int frameBytes = MixerAudio.BytesPerFrame;
                int channels = MixerAudio.Channels;
                ushort format = MixerAudio.Format;
                // Guards the division into frames below.
                if (frameBytes <= 0)
                {
                    return;
                }

                if (_scratch.Length < length)
                {
                    _scratch = new byte[length];
                }

                float[] samples = _samples;
                int sampleCount = samples.Length;
                // Rate and position are copied once, so a rate change applies from the next
                // buffer; position is written back only at the end.
                double rate = _playbackRate;
                double position = _readPosition;
                // Any trailing bytes short of a whole frame are left untouched.
                int frames = length / frameBytes;

                if (format == SDL2.SDL_mixer.AUDIO_S16SYS)
                {
                    int samplesNeeded = frames * channels;
                    if (_scratch16.Length < samplesNeeded)
                    {
                        _scratch16 = new short[samplesNeeded];
                    }

                    short[] output = _scratch16;
                    int writeIndex = 0;
                    for (int frame = 0; frame < frames; frame++)
                    {
                        int lower = (int)position;
                        if (lower >= sampleCount)
                        {
                            lower = sampleCount - 1;
                        }

                        // Past the last sample, interpolation blends toward sample 0, so the loop
                        // end joins its start.
                        int upper = lower + 1 < sampleCount ? lower + 1 : 0;
                        float low = samples[lower];
                        // For example, position 10.25 with samples 0.2 and 0.6 gives 0.2 + 0.4 ×
                        // 0.25 = 0.3.
                        float value = (float)(low + (samples[upper] - low) * (position - lower));
                        // Clipped at ±1 and scaled; for example, 0.5 becomes 16383.
                        short sample = value >= 1f ? (short)32767 : (value <= -1f ? (short)-32768 : (short)(value * 32767f));
                        // The mono value is duplicated into every output channel.
                        for (int channelIndex = 0; channelIndex < channels; channelIndex++)
                        {
                            output[writeIndex++] = sample;
                        }

                        position += rate;
                        if (position >= sampleCount)
                        {
                            // The modulo keeps the fractional part across the wrap; for example,
                            // with 1000 samples, 999.5 + 1.5 = 1001 becomes 1.
                            position %= sampleCount;
                        }
                    }

                    _readPosition = position;
                    // samplesNeeded shorts equal frames × frameBytes bytes for this 16-bit format.
                    System.Runtime.InteropServices.Marshal.Copy(output, 0, stream, samplesNeeded);
                    return;
                }

                // Any other output format is encoded per sample through MixerAudio.EncodeSample,
                // which clamps and orders the bytes.
                for (int frame = 0; frame < frames; frame++)
                {
                    int lower = (int)position;
                    if (lower >= sampleCount)
                    {
                        lower = sampleCount - 1;
                    }

                    double fraction = position - lower;
                    int upper = lower + 1;
                    if (upper >= sampleCount)
                    {
                        upper = 0;
                    }

                    float value = (float)(samples[lower] + (samples[upper] - samples[lower]) * fraction);
                    // Byte offset of this frame; each channel then sits sampleBytes further on.
                    int frameOffset = frame * frameBytes;
                    for (int channelIndex = 0; channelIndex < channels; channelIndex++)
                    {
                        MixerAudio.EncodeSample(_scratch, frameOffset + channelIndex * sampleBytes, value, format);
                    }

                    position += rate;
                    if (position >= sampleCount)
                    {
                        position %= sampleCount;
                    }
                }

                _readPosition = position;
                // Only whole frames are copied into the mixer's stream.
                System.Runtime.InteropServices.Marshal.Copy(_scratch, 0, stream, frames * frameBytes);
            }
            catch
            {
                // Never let an exception cross back into native audio code.
            }
        }
    }
}
