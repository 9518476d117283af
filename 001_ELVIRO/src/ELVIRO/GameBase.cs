using SDL2;
using ELVIRO.Interfaces;

namespace ELVIRO;

public abstract class GameBase : IGameBase
{
    protected readonly CancellationTokenSource GameExit;
    private SDL.SDL_Event _sdl_event;


    public SDL.SDL_Color ClearColor { get; set; } = new SDL.SDL_Color { r = 0, g = 0, b = 0, a = 255 };
    public abstract bool Initialize();

    public GameBase()
    {
        GameExit = new CancellationTokenSource();
        OnStateChanged += HandleRegisteredStateChange;
    }

    public virtual void StartGame()
    {
        if (!Initialize())
            return;

        try
        {
            while (!GameExit.IsCancellationRequested)
            {
                LogicLoop();
                RenderLoop();
                SDL.SDL_Delay(1);
            }
        }
        finally
        {
            try
            {
                OnShutdown();
            }
            finally
            {
                ELVIRO.Renderer.Instance.Shutdown();
            }
        }
    }

    // Cleanup point for derived games: called once, after the loop ends, before the
    // renderer is shut down.
    protected virtual void OnShutdown() { }

    public virtual bool InitializeVideo() { return true; }

    public virtual void PreRender(object sender, SDL2.SDL.SDL_Event e) { }
    public virtual void PreLogic(object sender, SDL2.SDL.SDL_Event e) { }
    public event EventHandler<EventArgs>? OnGameExit;

    // Mutable so subclasses can supply their own initial state; also assigned by
    // ChangeGameState.
    public IGameState? CurrentState { get; set; }
    public SDL.SDL_Event CurrentEvent => _sdl_event;
    public event EventHandler<StateEventArgs>? OnStateChanged;

    public int FPS => _fc.FPS;
    public int LFPS => _lc.FPS;

    /// <summary>
    /// The most logic ticks <see cref="LogicLoop"/> will run for one render frame
    /// (default <see cref="DefaultMaxCatchUpTicks"/>). When a frame takes longer than a
    /// logic tick, the loop owes several consecutive ticks; without a cap it runs them
    /// all before rendering, so one slow frame spawns more work and the next frame is
    /// slower still — a spiral. Raise it for a game whose simulation can safely fall
    /// behind and catch up; lower it (1 = purely incremental) so game logic can never
    /// outpace the render. Must be at least 1.
    /// </summary>
    public int MaxCatchUpTicks
    {
        get => _maxCatchUpTicks;
        set
        {
            if (value < 1)
                throw new ArgumentOutOfRangeException(nameof(value), value,
                    "At least one logic tick per call must be allowed.");
            _maxCatchUpTicks = value;
            // A burst of n ticks discards n-1 owed ticks as it starts, so the backlog
            // must be able to hold that many or the effective run is smaller.
            _lfps.MaxBacklog = value - 1;
        }
    }
    private int _maxCatchUpTicks = DefaultMaxCatchUpTicks;

    private FrameLimiter _fps = new FrameLimiter(60);
    // The logic limiter keeps a backlog of up to four owed ticks, matching the default
    // catch-up cap, so a frame that overruns is caught up on the next one. Render never
    // bursts.
    private FrameLimiter _lfps = new FrameLimiter(60, maxBacklog: 4);
    private FrameCounter _fc = new FrameCounter();
    private FrameCounter _lc = new FrameCounter();

    private readonly Dictionary<Enum, Type> _registeredStates = new();

    public void SetRenderFPS(int FPS)
    {
        _fps = new FrameLimiter(FPS);
        _fc = new FrameCounter();
    }

    public void SetLogicFPS(int FPS)
    {
        _lfps = new FrameLimiter(FPS, maxBacklog: _maxCatchUpTicks - 1);
        _lc = new FrameCounter();
    }

    public void RenderLoop()
    {
        if (_fps.TimeToRun())
        {
            ELVIRO.Renderer.Instance.BeginFrame();
            PreRender(null, _sdl_event);
            OnRender(null);
            SDL.SDL_RenderPresent(Renderer.Instance.SDLRenderer);
            _fc.CountFrame();
        }
    }

    // Drains the event queue and folds it into per-tick state. Mouse and text input
    // are fed every event after their per-tick reset; CurrentEvent keeps the tick's
    // last non-motion event, or the last motion event when no other event arrived.
    private void PollEvents()
    {
        SDL.SDL_Event lastEvent = default;
        bool sawEvent = false;
        bool lastWasMotion = false;
        MouseInput.Instance.BeginTick();
        TextInput.Instance.BeginTick();
        while (SDL.SDL_PollEvent(out SDL.SDL_Event ev) != 0)
        {
            MouseInput.Instance.Feed(ev);
            TextInput.Instance.Feed(ev);
            if ((SDL.SDL_EventType)ev.type == SDL.SDL_EventType.SDL_QUIT)
                ExitGame();

            // Mouse motion arrives in streams: a mouse-up right after a click's
            // motion burst should still be the tick's event, not the motion about to
            // land after it. Once a non-motion event is held, later motion no longer
            // overwrites it.
            bool isMotion = (SDL.SDL_EventType)ev.type == SDL.SDL_EventType.SDL_MOUSEMOTION;
            if (sawEvent && !lastWasMotion && isMotion)
                continue;
            lastEvent = ev;
            lastWasMotion = isMotion;
            sawEvent = true;
        }
        _sdl_event = lastEvent;
    }

    public void LogicLoop()
    {
        // Catch up on owed ticks, bounded so a slow frame cannot snowball: beyond
        // MaxCatchUpTicks the backlog is dropped (the limiter does that when a new
        // burst starts).
        for (int ticks = 0; ticks < _maxCatchUpTicks && !GameExit.IsCancellationRequested && _lfps.TimeToRun(); ticks++)
        {
            PollEvents();
            Input.Update();
            Gamepad.Update();
            PreLogic(null, _sdl_event);
            OnLogic(null);
            _lc.CountFrame();
        }
    }

    public bool IsExiting => GameExit.IsCancellationRequested;

    public virtual void OnRender(object sender)
    {
        ELVIRO.Renderer.Instance.ClearScreen(ClearColor.r, ClearColor.g, ClearColor.b, ClearColor.a);
        
        CurrentState?.Render(this);
    }

    public virtual void OnLogic(object sender)
    {
        CurrentState?.GameLogic(this, CurrentEvent);
    }
    
    // Sequential frame stepping for tools that drive the game themselves rather than
    // letting StartGame loop at the real-time cadence. PumpInput is the input work
    // LogicLoop does each tick (poll, update input); RenderFrame is the same work
    // RenderLoop does, plus an optional overlay drawn after the game's own render.
    public void PumpInput()
    {
        PollEvents();
        Input.Update();
        Gamepad.Update();
    }

    public void RenderFrame(Action? overlay = null)
    {
        ELVIRO.Renderer.Instance.BeginFrame();
        PreRender(null, _sdl_event);
        OnRender(null);
        overlay?.Invoke();
        SDL.SDL_RenderPresent(Renderer.Instance.SDLRenderer);
    }

    // Registers the state to enter when the current one reports the given status code.
    // The type must implement IGameState; ChangeGameState with that status code then
    // resolves it — and forwards the state's constructor args — so the state never has
    // to name the type at its ChangeState call site. Re-registering a code replaces
    // the earlier mapping.
    public void RegisterState(Enum value, Type stateType)
    {
        if (value == null) throw new ArgumentNullException(nameof(value));
        if (stateType == null) throw new ArgumentNullException(nameof(stateType));
        if (!typeof(IGameState).IsAssignableFrom(stateType))
            throw new ArgumentException($"{stateType.Name} is not a game state (it must implement IGameState, e.g. derive from BaseState).", nameof(stateType));
        
        _registeredStates[value] = stateType;
    }

    public void RegisterState<TState>(Enum value) where TState : IGameState
        => RegisterState(value, typeof(TState));

    // Moves to the state registered for the given status code, constructing it with
    // (sender, args). The code's name is passed as the first constructor arg unless
    // the args already begin with a string.
    public void ChangeGameState(Enum value, object sender, params object[] args)
    {
        if (value == null) throw new ArgumentNullException(nameof(value));
        if (!_registeredStates.TryGetValue(value, out var stateType))
            throw new ArgumentException($"No state is registered for {value.GetType().Name}.{value} (call RegisterState first).", nameof(value));
        
        ChangeGameState(stateType, sender, WithStateName(value, args));
    }

    // A transition's first constructor arg is that state's name, unless the args
    // already begin with a string, which is left in place.
    private static object[] WithStateName(Enum value, object[]? args)
    {
        if (args is { Length: > 0 } && args[0] is string)
            return args;
        int length = (args?.Length ?? 0);
        var result = new object[length + 1];
        result[0] = value.ToString();
        if (length > 0)
            Array.Copy(args!, 0, result, 1, length);
        return result;
    }

    private void HandleRegisteredStateChange(object? sender, StateEventArgs e)
    {
        // A state reporting StateStatusCodes.Quit means "end this session" and outranks
        // any mapping. ExitGame is idempotent, so more than one request to exit is
        // harmless.
        if (e.StatusCode == StateStatusCodes.Quit)
        {
            ExitGame();
            return;
        }

        // A state keeps full control by reporting any status code without
        // registering it.
        if (e.NewState != null && _registeredStates.TryGetValue(e.NewState, out var stateType))
            ChangeGameState(stateType, sender, WithStateName(e.NewState, e.ConstructorArgs));
    }

    public void ExitGame()
    {
        if (GameExit.IsCancellationRequested) return;

        GameExit.Cancel();
        OnGameExit?.Invoke(this, EventArgs.Empty);
    }

    public void ChangeGameState(Type gameState, object sender, object[] constructorParms)
    {
        if (CurrentState != null)
        {
            // Resuming the state this one interrupted: bring it back without rebuilding it.
            // The interrupting state is leaving, so it is terminated.
            if (CurrentState.PreviousState?.StatusCode == StateStatusCodes.Interrupted)
            {
                IGameState resumed = CurrentState.PreviousState!;
                CurrentState.OnStateChanged -= OnStateChanged;
                CurrentState.Terminate();
                CurrentState = resumed;
                if (resumed is BaseState resumedBase) resumedBase.Resume(constructorParms);
                return;
            }

            if (gameState == null) throw new ArgumentNullException(nameof(gameState));

            // Tear-off is gated on what the OUTGOING state reports, not the new one: a
            // state that interrupts another must not take the interrupted state's
            // display away from it.
            bool replacing = CurrentState.StatusCode != StateStatusCodes.Interrupted;

            if (replacing)
            {
                CurrentState.OnStateChanged -= OnStateChanged;
                CurrentState.Terminate();
            }

            CurrentState = (IGameState)Activator.CreateInstance(gameState, sender, constructorParms);
            CurrentState.OnStateChanged += OnStateChanged;

            // The outgoing state was displayed and is leaving: let the incoming state
            // release it.
            if (replacing && CurrentState is BaseState incoming)
                incoming.ReleasePreviousState();
        }
        else
        {
            if (gameState == null) throw new ArgumentNullException(nameof(gameState));

            CurrentState = (IGameState)Activator.CreateInstance(gameState, sender, constructorParms);
            CurrentState.OnStateChanged += OnStateChanged;
        }
    }

    /// <summary>
    /// How many logic ticks one call to <see cref="LogicLoop"/> may run at most (see
    /// <see cref="MaxCatchUpTicks"/>).
    /// </summary>
    public const int DefaultMaxCatchUpTicks = 5;
}
