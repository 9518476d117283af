using System;
using ELVIRO;
using SDL2;
using static SDL2.SDL;

namespace LastLaunch;

public sealed class LastLaunchGame : GameBase
{
  /// The playfield in logical pixels.
  public const int PlayfieldWidth = 384;
  public const int PlayfieldHeight = 216;
  /// The window the playfield is stretched into: three times the playfield, so integer scaling
  /// letterboxes nothing.
  public const int ScreenWidth = 1152;
  public const int ScreenHeight = 648;
  /// <summary>
  /// Test builds add their stage and number to the title.
  /// </summary>
  public static string WindowTitle => "Last Launch" + (GameVersion.IsTestBuild ? " (" + GameVersion.Stage + " " + GameVersion.Number + ")" : string.Empty);

  /// The map a fresh game starts on.
  public static string StartRoom { get; set; } = "rooms/vault_01.tilemap.json";
  /// The first screen: the logo, or play at once on a room named on the command line.
  public static Screen FirstScreen { get; set; } = Screen.Logo;
  /// The one SDL renderer, shared by every object's draw code.
  public static IntPtr SdlRenderer => Renderer.Instance.SDLRenderer;

  public override bool Initialize()
  {
    GameAssets.Initialize();
    // Renderer setup comes before Fonts.Load, which takes SdlRenderer from it.
    Renderer.Instance.Initialize(WindowTitle, new RendererSettings
    {
      LogicalWidth = PlayfieldWidth,
      LogicalHeight = PlayfieldHeight,
      WindowWidth = ScreenWidth,
      WindowHeight = ScreenHeight,
      WindowFlags = SDL.SDL_WindowFlags.SDL_WINDOW_RESIZABLE,
      ScaleQuality = ScaleQuality.Nearest,
      IntegerScale = true,
    });
    // Logical 384 by 216 scaled by whole numbers into 1152 by 648 is exactly three times each way.
    ClearColor = Palette.Black;
    Fonts.Load(SdlRenderer);
    Sfx.Load();
    // Logic runs at GameTime.TicksPerSecond, separately from the 60 frames a second drawn.
    SetLogicFPS(GameTime.TicksPerSecond);
    SetRenderFPS(60);

    RegisterState(Screen.Title, typeof(TitleState));
    RegisterState(Screen.Play, typeof(PlayState));
    RegisterState(Screen.Controls, typeof(ControlsState));
    RegisterState(Screen.Slots, typeof(SlotState));
    RegisterState(Screen.Intro, typeof(IntroState));
    RegisterState(Screen.Logo, typeof(LogoState));
    // Every screen is registered first, so FirstScreen must be one of those above.
    ChangeGameState(FirstScreen, null);
    return true;
  }

  public override void PreLogic(object sender, SDL.SDL_Event e)
  {
    // The fullscreen and mute keys are read before any state's own logic.
    if (Controls.Fullscreen) Renderer.Instance.ToggleFullscreen();
    if (Controls.MuteMusic) Music.ToggleMute();
    Music.Update();
  }

  protected override void OnShutdown()
  {
    Sfx.Shutdown();
    Music.Shutdown();
    Fonts.Dispose();
  }
}
