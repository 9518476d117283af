using System;
using System.IO;
using System.Runtime.InteropServices;
using ELVIRO.Audio;
using SDL2;

namespace ELVIRO;

/// <summary>
/// Background music: one stream at a time.
/// </summary>
public static class MusicPlayer
{
    /// <summary>
    /// Kept even when nothing is loaded; Start applies it to the next stream.
    /// </summary>
    private static float _volume = 1f;

    /// <summary>
    /// _music and _memory are released together by Free. _memory stays zero for streams loaded from
    /// a file.
    /// </summary>
    private static IntPtr _music;
    private static IntPtr _memory;
    /// <summary>
    /// Makes ApplyVolume subscribe to MasterGainChanged once, not on every Start.
    /// </summary>
    private static bool _hooked;

    /// <summary>
    /// The name of the current stream.
    /// </summary>
    public static string Current { get; private set; }

    /// <summary>
    /// True when something is playing.
    /// </summary>
    public static bool IsPlaying => _music != IntPtr.Zero && SafeQuery(SDL_mixer.Mix_PlayingMusic) != 0;

    /// <summary>
    /// True when something is loaded but paused.
    /// </summary>
    public static bool IsPaused => _music != IntPtr.Zero && SafeQuery(SDL_mixer.Mix_PausedMusic) != 0;

    /// <summary>
    /// Track volume, from 0 to 1.
    /// </summary>
    public static float Volume
    {
        get => _volume;
        set
        {
            // Clamped into 0..1: 1.5 becomes 1 and -0.2 becomes 0.
            _volume = value < 0f ? 0f : value > 1f ? 1f : value;
            ApplyVolume();
        }
    }

    /// <summary>
    /// Load a file from disk and start it.
    /// </summary>
    /// <param name="file">The music file.</param>
    /// <param name="loop">True to repeat.</param>
    /// <param name="fadeInMs">Fade in, in milliseconds.</param>
    /// <returns>False when the file is missing or the audio is off.</returns>
    public static bool Play(string file, bool loop = true, int fadeInMs = 0)
    {
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
        {
            Console.WriteLine("Music skipped: file not found: " + file);
            return false;
        }

        // No buffer to own, since the mixer reads the file itself.
        return Start(() => SDL_mixer.Mix_LoadMUS(file), IntPtr.Zero, file, loop, fadeInMs);
    }

    /// <summary>
    /// Start a stream that already sits in memory.
    /// </summary>
    /// <param name="data">The encoded bytes.</param>
    /// <param name="name">Name of the stream.</param>
    /// <param name="loop">True to repeat.</param>
    /// <param name="fadeInMs">Fade in, in milliseconds.</param>
    /// <returns>False when the bytes are invalid or the audio is off.</returns>
    public static bool Play(byte[] data, string name, bool loop = true, int fadeInMs = 0)
    {
        if (data == null || data.Length == 0)
        {
            Console.WriteLine("Music '" + name + "' skipped: no data.");
            return false;
        }

        // mixer reads the stream from now on, so it has to stay at a fixed address
        var memory = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, memory, data.Length);
        var length = data.Length;

        // The loader runs inside Start after the previous stream is freed. Until Start stores it,
        // the buffer is still freed by Start on failure.
        return Start(() =>
        {
            var rw = SDL_mixer.SDL_RWFromConstMem(memory, length);
            // freesrc 1 gives the RWops to the mixer to close. If it cannot be made, the zero
            // result sends Start down its decode-failure path.
            return rw != IntPtr.Zero ? SDL_mixer.Mix_LoadMUS_RW(rw, 1) : IntPtr.Zero;
        }, memory, name, loop, fadeInMs);
    }

    /// <summary>
    /// Stop and free the stream.
    /// </summary>
    /// <param name="fadeOutMs">Fade out, in milliseconds. Zero cuts the music off at once.</param>
    public static void Stop(int fadeOutMs = 0)
    {
        if (_music == IntPtr.Zero)
        {
            return;
        }

        try
        {
            // With a fade the stream is not freed here. Its handles stay held until the next Start
            // or Shutdown calls Free.
            if (fadeOutMs > 0 && SDL_mixer.Mix_PlayingMusic() != 0)
            {
                SDL_mixer.Mix_FadeOutMusic(fadeOutMs);
                return;
            }

            Free();
        }
        catch (Exception e)
        {
            Console.WriteLine("Music stop: " + e.Message);
        }
    }

    /// <summary>
    /// Pause the stream.
    /// </summary>
    public static void Pause()
    {
        if (_music != IntPtr.Zero)
        {
            SafeCall(SDL_mixer.Mix_PauseMusic);
        }
    }

    /// <summary>
    /// Resume a paused stream.
    /// </summary>
    public static void Resume()
    {
        if (_music != IntPtr.Zero)
        {
            SafeCall(SDL_mixer.Mix_ResumeMusic);
        }
    }

    /// <summary>
    /// Stop the stream and close audio when nothing else uses it.
    /// </summary>
    public static void Shutdown()
    {
        try
        {
            Free();
            MixerAudio.CloseIfUnused();
        }
        catch (Exception e)
        {
            Console.WriteLine("Music shutdown: " + e.Message);
        }
    }

    private static bool Start(Func<IntPtr> load, IntPtr memory, string name, bool loop, int fadeInMs)
    {
        try
        {
            MixerAudio.EnsureOpen(MixerAudio.SystemDefaultDevice);
            if (!_hooked)
            {
                _hooked = true;
                MixerAudio.MasterGainChanged += ApplyVolume;
            }

            // Only one stream is held. The old stream and its buffer are released before the new
            // one is loaded.
            Free();

            var music = load();
            if (music == IntPtr.Zero)
            {
                Console.WriteLine("Music '" + name + "' could not be decoded: " + SDL_mixer.Mix_GetError());
                // The buffer is not yet stored in _memory, so Free would not release it.
                if (memory != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(memory);
                }

                return false;
            }

            // From here the player owns the buffer, and later failures release it through Free.
            _music = music;
            _memory = memory;
            MixerAudio.MusicLoaded = true;
            Current = name;

            // Runs after _music is set, because ApplyVolume does nothing while it is zero.
            ApplyVolume();

            // -1 repeats without end; 1 plays once.
            var loops = loop ? -1 : 1;
            var code = fadeInMs > 0 ? SDL_mixer.Mix_FadeInMusic(music, loops, fadeInMs) : SDL_mixer.Mix_PlayMusic(music, loops);
            if (code < 0)
            {
                Console.WriteLine("Music '" + name + "' could not start: " + SDL_mixer.Mix_GetError());
                Free();
                return false;
            }

            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine("Music is off: " + e.Message);

            // free the bytes unless the player already owns them
            if (memory != IntPtr.Zero && memory != _memory)
            {
                Marshal.FreeHGlobal(memory);
            }

            return false;
        }
    }

    private static void Free()
    {
        if (_music != IntPtr.Zero)
        {
            SDL_mixer.Mix_HaltMusic();
            SDL_mixer.Mix_FreeMusic(_music);
            _music = IntPtr.Zero;
        }

        if (_memory != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_memory);
            _memory = IntPtr.Zero;
        }

        Current = null;
        MixerAudio.MusicLoaded = false;
    }

    private static void ApplyVolume()
    {
        if (_music != IntPtr.Zero)
        {
            // SafeQuery only swallows exceptions here; the returned value is ignored.
            SafeQuery(() => SDL_mixer.Mix_VolumeMusic(MixerAudio.ToMixVolume(_volume)));
        }
    }

    private static int SafeQuery(Func<int> call)
    {
        try
        {
            return call();
        }
        catch (Exception)
        {
            // A failing native call reads as 0, so IsPlaying and IsPaused report false.
            return 0;
        }
    }

    private static void SafeCall(Action call)
    {
        try
        {
            call();
        }
        catch (Exception e)
        {
            Console.WriteLine("Music: " + e.Message);
        }
    }
}
