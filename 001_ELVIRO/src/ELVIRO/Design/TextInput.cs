using System.Runtime.InteropServices;
using System.Text;
using SDL2;

namespace ELVIRO;

/// <summary>
/// Collects the keyboard input of the current frame while in text-entry mode.
/// <para>
/// It's collected here: the newly-typed text, and the named keys
/// (e.g. <see cref="SDL2.SDL.SDL_Keycode.SDLK_BACKSPACE">SDLK_BACKSPACE</see>,
/// <see cref="SDL2.SDL.SDL_Keycode.SDLK_RETURN">SDLK_RETURN</see>), since a shifted letter and a control key
/// don't mean the same thing.
/// </para>
/// <para>
/// Begin text entry with <see cref="Start"/> — it switches SDL's text input on, and the OS then sends
/// keystrokes signaled as text — and it's switched off again with <see cref="Stop"/> once the text has been read,
/// which leaves the rest of the game keyboard-driven.
/// </para>
/// </summary>
public sealed class TextInput
{
    private TextInput()
    {
    }

    /// <summary>The one instance of this class.</summary>
    public static TextInput Instance => _instance ??= new TextInput();
    private static TextInput? _instance;

    /// <summary>Everything that was typed in the current frame, in the order it was typed.</summary>
    public string Text => _text.ToString();

    /// <summary>The named keys that went down in the current frame, in the order, and with the keys held.</summary>
    public IReadOnlyList<KeyEvent> Keys => _keys;

    /// <summary>
    /// Starts text entry mode in <see cref="TextInput"/>: The text that the user types will be collected in the <see cref="Text"/> property.
    /// </summary>
    public void Start() => SDL.SDL_StartTextInput();

    /// <summary>
    /// Stops text entry mode.
    /// </summary>
    public void Stop() => SDL.SDL_StopTextInput();

    /// <summary>Begins a new frame: forgets what the last frame took in.</summary>
    internal void BeginTick()
    {
        _text.Clear();

        _keys.Clear();
    }

    /// <summary>
    /// Takes in one of the event of the current frame. An event it doesn't read is a key the game gets as usual,
    /// so <see cref="Feed"/> can be called for every one of them, whether or not a name is being entered.
    /// </summary>
    public void Feed(SDL.SDL_Event e)
    {
        switch (e.type)
        {
            case SDL.SDL_EventType.SDL_KEYDOWN:
                {
                    _keys.Add(new KeyEvent
                    {
                        Scancode = e.key.keysym.scancode,
                        Modifiers = e.key.keysym.mod,
                        Repeat = e.key.repeat != 0
                    });
                }
                break;

            case SDL.SDL_EventType.SDL_TEXTINPUT:
                {
                    _text.Append(ReadText(e));
                }
                break;
        }
    }

    /// <summary>Adds text, in the order it comes in, as though it were typed.</summary>
    public void AddText(string text) => _text.Append(text);

    /// <summary>Adds a named key, as though it had been typed.</summary>
    public void AddKey(KeyEvent key) => _keys.Add(key);

    // The NUL-terminated UTF-8 text of the event, which isn't in SDL2-CS's structure.
    private static string ReadText(SDL.SDL_Event e)
    {
        // 32 bytes, starting at the "text" member of the SDL_TextInputEvent.
        int size = Marshal.SizeOf(typeof(SDL.SDL_Event));

        IntPtr ptr = Marshal.AllocHGlobal(size);

        try
        {
            Marshal.StructureToPtr(e, ptr, false);

            byte[] bytes = new byte[32];

            Marshal.Copy(ptr + 12, bytes, 0, 32);

            int end = Array.IndexOf(bytes, (byte)0);

            return Encoding.UTF8.GetString(bytes, 0, end < 0 ? bytes.Length : end);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    private readonly StringBuilder _text = new();

    private readonly List<KeyEvent> _keys = [];
}
