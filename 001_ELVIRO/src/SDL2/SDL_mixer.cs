/*
 * Declares P/Invoke entry points into the native SDL2_mixer library, plus the few core SDL2
 * functions it needs for reading from files or memory. Every import uses the Cdecl calling
 * convention. Functions that return IntPtr hand back native handles such as chunks, music or RWops
 * streams, and those handles must be released with the matching free function. Failures show up as
 * IntPtr.Zero or a negative int. The message for the last failure is read through Mix_GetError.
 * MusicPlayer builds a memory stream with SDL_RWFromConstMem, loads it with Mix_LoadMUS_RW, and
 * then drives playback through the music functions here.
 */
using System;
using System.Runtime.InteropServices;

namespace SDL2;

/// <summary>
/// .NET binding for the SDL2_mixer audio library used by ELVIRO games.
/// </summary>
public static class SDL_mixer
{
    /// <summary>
    /// Name of the native library.
    /// </summary>
    public const string SDL_MIXER_DLL = "SDL2_mixer";

    /// <summary>
    /// Core SDL2 library, used only for the RWops constructors below and for the shared error text.
    /// </summary>
    private const string SDL_DLL = "SDL2";

    #region Constants

    /// <summary>
    /// Upper bound for Mix_Volume and Mix_VolumeMusic, so a 0 to 1 gain of 0.5 maps to 64.
    /// </summary>
    public const int MIX_MAX_VOLUME = 128;
    /// <summary>
    /// Bit flags for Mix_Init, combined with OR; for example MIX_INIT_OGG | MIX_INIT_MP3 gives 24.
    /// </summary>
    public const int MIX_INIT_FLAC = 1;
    public const int MIX_INIT_MOD = 2;
    public const int MIX_INIT_MP3 = 8;
    public const int MIX_INIT_OGG = 16;
    public const int MIX_INIT_MID = 32;
    public const int MIX_INIT_OPUS = 64;

    #endregion

    #region Library initialization and termination

    /// <summary>
    /// Mix_Init returns the flags that actually initialized, so compare the result with the
    /// requested mask to detect missing decoders.
    /// </summary>
    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Mix_Init(int flags);

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Mix_Quit();

    #endregion

    #region Audio device

    /// <summary>
    /// The device name is marshalled as UTF-8, and null selects the system default device.
    /// allowed_changes lets the device differ from the requested format.
    /// </summary>
    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Mix_OpenAudioDevice(int frequency, ushort format, int channels, int chunksize, [MarshalAs(UnmanagedType.LPUTF8Str)] string device, int allowed_changes);

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Mix_CloseAudio();

    /// <summary>
    /// Reports the format the device actually opened with, and returns 0 when audio is not open.
    /// </summary>
    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Mix_QuerySpec(out int frequency, out ushort format, out int channels);

    /// <summary>
    /// Passing -1 queries the current channel count without changing it.
    /// </summary>
    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Mix_AllocateChannels(int numchans);

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Mix_ReserveChannels(int num);

    #endregion

    #region Chunk

    /// <summary>
    /// Sequential layout must mirror the native Mix_Chunk field order, because the struct is read
    /// straight from native memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Mix_Chunk
    {
        public int allocated;
        public IntPtr abuf; // Uint8
        public uint alen;
        public byte volume;
    }

    /// <summary>
    /// A nonzero freesrc hands the RWops to the mixer, which closes it after loading, so the caller
    /// must not close it again.
    /// </summary>
    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr Mix_LoadWAV_RW(IntPtr src, int freesrc);

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr Mix_QuickLoad_RAW(IntPtr mem, uint len);

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Mix_FreeChunk(IntPtr chunk);

    #endregion

    #region Playing chunks

    /** Signed 16-bit samples in the system's byte order */
    public static readonly ushort AUDIO_S16SYS = BitConverter.IsLittleEndian?(ushort)0x8010U:(ushort)0x9010U;

    /// <summary>
    /// Channel -1 picks the first free channel, loops -1 repeats forever, and ticks -1 plays
    /// without a time limit. The chosen channel is returned, or -1 on failure.
    /// </summary>
    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Mix_PlayChannelTimed(int channel, IntPtr chunk, int loops, int ticks);

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Mix_HaltChannel(int channel);

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Mix_Pause(int channel);

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Mix_Resume(int channel);

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Mix_Paused(int channel);

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Mix_Playing(int channel);

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr Mix_GetChunk(int channel);

    /// <summary>
    /// Passing volume -1 leaves the level unchanged and returns the current one.
    /// </summary>
    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Mix_Volume(int channel, int volume);

    /// <summary>
    /// Native code calls back through this delegate, so the managed instance must stay referenced
    /// for as long as it is registered; otherwise it can be garbage collected.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ChannelFinishedDelegate(int channel);

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Mix_ChannelFinished(ChannelFinishedDelegate channel_finished);

    #endregion

    #region Pan/distance processing

    /// <summary>
    /// Receives len bytes of the channel's output buffer to modify in place. Like the finished
    /// callback, both effect delegates must be kept alive while registered.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void Mix_EffectFunc_t (int chan, IntPtr stream, int len, IntPtr udata);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void Mix_EffectDone_t(int chan, IntPtr udata);

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Mix_RegisterEffect(int chan, Mix_EffectFunc_t f, Mix_EffectDone_t d, IntPtr arg);

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Mix_UnregisterAllEffects(int channel);

    #endregion

    #region Music management

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr Mix_LoadMUS([MarshalAs(UnmanagedType.LPUTF8Str)] string file);

    /// <summary>
    /// MusicPlayer passes freesrc 1, so the mixer takes ownership of the memory RWops. The bytes
    /// behind that RWops must still outlive the music.
    /// </summary>
    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr Mix_LoadMUS_RW(IntPtr src, int freesrc);

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Mix_FreeMusic(IntPtr music);

    /// <summary>
    /// Returns a negative value on failure, which MusicPlayer checks before treating the stream as
    /// started.
    /// </summary>
    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Mix_PlayMusic(IntPtr music, int loops);

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Mix_FadeInMusic(IntPtr music, int loops, int ms);

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Mix_FadeOutMusic(int ms);

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Mix_HaltMusic();

    /// <summary>
    /// Sets the music level within 0 to MIX_MAX_VOLUME and returns the previous level.
    /// </summary>
    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Mix_VolumeMusic(int volume);

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Mix_PlayingMusic();

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Mix_PauseMusic();

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void Mix_ResumeMusic();

    [DllImport(SDL_MIXER_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int Mix_PausedMusic();

    #endregion

    [DllImport(SDL_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_RWFromFile([MarshalAs(UnmanagedType.LPUTF8Str)] string file, [MarshalAs(UnmanagedType.LPUTF8Str)] string mode);

    /// <summary>
    /// Wraps existing memory in a read-only stream without taking ownership, so the memory must
    /// remain valid while the stream is read.
    /// </summary>
    [DllImport(SDL_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr SDL_RWFromConstMem(IntPtr mem, int size);

    /// <summary>
    /// SDL_mixer reports errors through SDL's own error state, so this forwards to SDL_GetError.
    /// Read it right after the failing call, before another SDL call overwrites it.
    /// </summary>
    public static string Mix_GetError()
    {
        return SDL.SDL_GetError();
    }
}
