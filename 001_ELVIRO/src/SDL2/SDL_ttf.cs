/*
 * Declares P/Invoke entry points into the native SDL2_ttf library for opening fonts, measuring
 * text and rendering it to surfaces. TTF_Init has to succeed before fonts are opened. Each opened
 * font must be released with TTF_CloseFont, and each render call returns a native surface pointer,
 * or IntPtr.Zero on failure. Error text comes from the shared SDL error state.
 */
using System;
using System.Runtime.InteropServices;

namespace SDL2;

/// <summary>
/// .NET binding for the SDL2_ttf text rendering library.
/// </summary>
public static class SDL_ttf
{
    /// <summary>
    /// Name of the native library.
    /// </summary>
    public const string SDL_TTF_DLL = "SDL2_ttf";

    #region Library initialization and termination

    [DllImport(SDL_TTF_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TTF_Init();

    /// <summary>
    /// Returns how many times the library is initialized, so a nonzero value means TTF_Init has
    /// already run.
    /// </summary>
    [DllImport(SDL_TTF_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TTF_WasInit();

    [DllImport(SDL_TTF_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TTF_Quit();

    #endregion

    #region Font management

    [DllImport(SDL_TTF_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr TTF_OpenFont([MarshalAs(UnmanagedType.LPUTF8Str)] string file, int ptsize);

    [DllImport(SDL_TTF_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TTF_CloseFont(IntPtr font);

    /// <summary>
    /// As with the mixer loaders, a nonzero freesrc makes the library close the RWops itself.
    /// </summary>
    [DllImport(SDL_TTF_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr TTF_OpenFontRW(IntPtr src, int freesrc, int ptsize);

    #endregion

    #region Text rendering

    /// <summary>
    /// Without an explicit marshalling attribute the string uses the default ANSI conversion. Text
    /// with non-ASCII characters should therefore go through the UTF8 variants.
    /// </summary>
    [DllImport(SDL_TTF_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr TTF_RenderText_Solid(IntPtr font, string text, SDL.SDL_Color fg);

    /// <summary>
    /// Blended output is antialiased with alpha, while Solid is faster but has hard edges.
    /// </summary>
    [DllImport(SDL_TTF_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr TTF_RenderText_Blended(IntPtr font, string text, SDL.SDL_Color fg);

    [DllImport(SDL_TTF_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TTF_SizeText(IntPtr font, string text, out int w, out int h);

    [DllImport(SDL_TTF_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr TTF_RenderUTF8_Solid(IntPtr font, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, SDL.SDL_Color fg);

    [DllImport(SDL_TTF_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr TTF_RenderUTF8_Blended(IntPtr font, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, SDL.SDL_Color fg);

    /// <summary>
    /// Measures text in pixels without rendering it, and returns 0 on success.
    /// </summary>
    [DllImport(SDL_TTF_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TTF_SizeUTF8(IntPtr font, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, out int w, out int h);

    [DllImport(SDL_TTF_DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TTF_FontHeight(IntPtr font);

    #endregion

    /// <summary>
    /// Forwards to SDL_GetError, because SDL2_ttf records its failures in SDL's error state.
    /// </summary>
    public static string TTF_GetError()
    {
        return SDL.SDL_GetError();
    }
}
