namespace ELVIRO
{
    /// <summary>
    /// The keyboard source backed by SDL2's global keyboard state.
    /// </summary>
    public sealed class SdlKeyboardSource : IKeyboardSource
    {
        public int GetKeys(byte[] destination)
            => KeyboardInput.GetKeys(destination);
    }
}
