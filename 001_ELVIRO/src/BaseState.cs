/*
 * Abstract base for game states. Derived states supply Initialize, GameLogic, Render and
 * Terminate, while this class holds the name, the status code and the state that created it.
 * RaiseStateEvent and Resume set StatusCode before invoking their events. ReleasePreviousState
 * drops the back reference separately from Resume.
 */
using System;
using System.Buffers.Text;
using System.Reflection.Metadata;
using SDL2;
using static SDL2.SDL;
using static SDL2.SDL_ttf;
using ELVIRO.Interfaces;

namespace ELVIRO;

public abstract class BaseState : IGameState
{
    public void RaiseStateEvent(object sender, StateEventArgs e)
    {
        // Stored before invoking so that handlers already read the new StatusCode.
        StatusCode = e.StatusCode;
        OnStateChanged?.Invoke(sender, e);
    }

    // The events defined in IGameState
    public event EventHandler<StateEventArgs> OnStateChanged;
    public event EventHandler<object> OnResumeState;

    public abstract void Initialize();                          // Initialize all variables
    public abstract void GameLogic(object sender, SDL_Event e); // Input management
    public abstract void Render(object sender);                 // Graphics management
    public abstract void Terminate();

    // --- INTERFACE IMPLEMENTATION ---
    public Type GetType { get { return base.GetType(); } }
    public StateStatusCodes StatusCode { get; private set; }
    public IGameState PreviousState { get; private set; }
    public int DisplayWidth { get { return Renderer.Instance.DisplayWidth; } }
    public int DisplayHeight { get { return Renderer.Instance.DisplayHeight; } }
    public string Name { get; private set; }
    public BaseState(object sender, params object[] objects)
    {
        // A sender that is not an IGameState leaves PreviousState null.
        PreviousState = sender as IGameState;

        // The name must be the first extra argument. Passing (this, "Menu") sets Name to "Menu",
        // while no extra arguments, a null array or a non-string first value such as 5 throws.
        var stateName = objects?.Length > 0 ? objects[0] as string : null;
        if (string.IsNullOrWhiteSpace(stateName))
            throw new ArgumentException("State name cannot be null or empty.", nameof(stateName));

        Name = stateName;
    }
    ~BaseState() { }

    // Internal methods for IGameState interactions
    // Resume() resets the status before the event. PreviousState is not cleared
    // here; that is done by ReleasePreviousState.
    internal void Resume(object args)
    {
        StatusCode = StateStatusCodes.Start;
        OnResumeState?.Invoke(this, args);
    }

    internal void ReleasePreviousState()
    {
        PreviousState = null;
    }
}
