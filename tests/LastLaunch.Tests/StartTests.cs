using ELVIRO;
using SDL2;
using Xunit;

namespace LastLaunch.Tests;

public class StartTests
{
    [Fact]
    public void TheGameStartsHeadlessAtTheLogoAndReachesTheTitle()
    {
        Headless.ClearData();
        var game = Headless.Start();
        try
        {
            Assert.IsType<LogoState>(game.CurrentState);
            game.Tick(30);
            game.Press(SDL.SDL_Scancode.SDL_SCANCODE_RETURN);   // a key skips the logo
            game.Tick(120);
            Assert.IsType<TitleState>(game.CurrentState);
        }
        finally { game.Stop(); }
    }
}
