/*
 * A base for game objects that holds a renderer handle; Initialize, Update and Render each raise
 * the matching handler field, and overrides skip that unless they call base.
 */
using SDL2;

namespace ELVIRO;

public abstract class GameObjectBase
{
    public IntPtr Renderer { get; private set; }
    public EventHandler OnInitialize;
    public EventHandler OnUpdate;
    public EventHandler OnRender;

    public GameObjectBase(IntPtr renderer)
    {
        Renderer = renderer;
    }

    public virtual void Initialize() => OnInitialize?.Invoke(this, EventArgs.Empty);

    public virtual void Update() => OnUpdate?.Invoke(this, EventArgs.Empty);

    public virtual void Render() => OnRender?.Invoke(this, EventArgs.Empty);
}
