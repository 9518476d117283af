using ELVIRO;
using ELVIRO.Interfaces;
using SDL2;
using Xunit;

namespace LastLaunch.Tests;

public class EngineLoopTests
{
    private enum Screen { Play, Menu }

    private static readonly List<string> Log = new();

    private sealed class LoopGame : GameBase
    {
        public override bool Initialize()
        {
            EnginePixels.Open(32, 16);
            ClearColor = new SDL.SDL_Color { r = 0, g = 0, b = 255, a = 255 };
            SetLogicFPS(240);
            RegisterState<PlayScreen>(Screen.Play);
            RegisterState(Screen.Menu, typeof(MenuScreen));
            ChangeGameState(Screen.Play, this);
            return true;
        }
    }

    /// <summary>Opens the menu over itself on its second tick, and quits on its third.</summary>
    private sealed class PlayScreen : BaseState
    {
        private int _ticks;

        public PlayScreen(object sender, params object[] args) : base(sender, args)
        {
            OnResumeState += (_, _) => Log.Add("resumed " + Name);
        }

        public override void Initialize() { }
        public override void Terminate() => Log.Add("ended " + Name);
        public override void Render(object sender) => Renderer.Instance.FillRect(0, 0, 4, 4, new SDL.SDL_Color { r = 255, a = 255 });

        public override void GameLogic(object sender, SDL.SDL_Event e)
        {
            Log.Add(Name + " tick " + ++_ticks);
            if (_ticks == 2)
                RaiseStateEvent(this, new StateEventArgs(StateStatusCodes.Interrupted, Screen.Menu));
            else if (_ticks == 3 || _ticks > 100)
                RaiseStateEvent(this, new StateEventArgs(StateStatusCodes.Quit, Screen.Play));
        }
    }

    /// <summary>Goes back at once to the screen it interrupted.</summary>
    private sealed class MenuScreen : BaseState
    {
        public MenuScreen(object sender, params object[] args) : base(sender, args) => Log.Add(Name + " over " + PreviousState?.Name);

        public override void Initialize() { }
        public override void Terminate() => Log.Add("ended " + Name);
        public override void Render(object sender) { }

        public override void GameLogic(object sender, SDL.SDL_Event e) =>
            RaiseStateEvent(this, new StateEventArgs(StateStatusCodes.ExitedNormally, Screen.Play));
    }

    [Fact]
    public void B1_StatesInterruptResumeAndQuitTheLoop()
    {
        Log.Clear();
        var game = new LoopGame();
        game.Initialize();
        try
        {
            var play = game.CurrentState;
            game.Tick(2);
            Assert.IsType<MenuScreen>(game.CurrentState);
            Assert.Equal(StateStatusCodes.Interrupted, play!.StatusCode);
            game.Tick();
            Assert.Same(play, game.CurrentState);   // kept alive, not rebuilt
            game.PumpInput();
            game.RenderFrame(() =>
            {
                Assert.Equal(EnginePixels.Red, EnginePixels.Pixel(1, 1));     // the state's frame
                Assert.Equal(EnginePixels.Blue, EnginePixels.Pixel(10, 10));   // over the game's clear colour
            });
            game.OnLogic(game);
            Assert.True(game.IsExiting);
            Assert.Equal(new[] { "Play tick 1", "Play tick 2", "Menu over Play", "ended Menu", "resumed Play", "Play tick 3" }, Log);
        }
        finally { Renderer.Instance.Shutdown(); }

        Log.Clear();
        new LoopGame().StartGame();   // the real-time loop runs the same script and returns once Play quits
        Assert.Equal("Play tick 3", Log[^1]);
        Assert.Equal(IntPtr.Zero, Renderer.Instance.SDLRenderer);
    }
}
