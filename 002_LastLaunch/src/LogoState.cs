using System;
using ELVIRO;
using ELVIRO.Interfaces;
using SDL2;

namespace LastLaunch
{
    /// <summary>The first thing the game does: the studio's logo, a painting on a black screen
    /// that fades in, stays a moment and fades out on its own, followed by the title.  Any key
    /// or button skips straight to the fade-out.  If the picture is missing we still make the
    /// beats, so a broken image never strands anyone at boot.</summary>
    public sealed class LogoState : BaseState
    {
        /// <summary>The studio's logo, a painting from images/, cropped to the screen's
        /// shape and shown over black.</summary>
        public const string LogoImage = "images/melverix_logo.jpg";

        /// <summary>
        /// Ticks, in the order they play: black, fade-in, hold, fade-out, then black before the
        /// title. FadeOutStart is 20 + 70 + 180 = 270, and End is 270 + 60 + 15 = 345.
        /// </summary>
        public const int BlackTicks = 20;
        public const int FadeInTicks = 70;
        public const int HoldTicks = 180;
        public const int FadeOutTicks = 60;
        public const int AfterTicks = 15;

        private const int W = LastLaunchGame.PlayfieldWidth, H = LastLaunchGame.PlayfieldHeight;

        /// <summary>The tick the logo starts fading out; a key pressed before it jumps ahead.</summary>
        private const int FadeOutStart = BlackTicks + FadeInTicks + HoldTicks;

        /// <summary>The tick the studio hands over to the title screen.</summary>
        private const int End = FadeOutStart + FadeOutTicks + AfterTicks;

        private nint _logo;
        private SDL.SDL_Rect _source;
        private int _tick;
        private bool _done;

        public LogoState(object sender, object[] args) : base(sender, args)
        {
            // IntPtr.Zero when the painting will not load, and Render then shows the name instead.
            // This state owns the texture and frees it in Terminate.
            _logo = Paintings.Load(LogoImage, out _source, "Company logo");
        }

        public override void Initialize() { }

        public override void Terminate()
        {
            // The handle is cleared, so a second Terminate does not destroy the texture twice.
            if (_logo != IntPtr.Zero)
            {
                SDL.SDL_DestroyTexture(_logo);
                _logo = IntPtr.Zero;
            }
        }

        public override void GameLogic(object sender, SDL.SDL_Event e)
        {
            // Once the title is requested, later ticks do nothing, so the state event is raised
            // only once.
            if (_done) return;

            // Any key or button jumps to the fade-out, at the brightness the logo has now.
            if (MenuInput.Confirm || MenuInput.Back)
            {
                // Presses after the fade-out has begun change nothing. From full brightness, the
                // skip lands on tick 270.
                if (_tick < FadeOutStart)
                    _tick = FadeOutStart + (int)(FadeOutTicks * (1f - Brightness()));
            }

            if (++_tick >= End)
            {
                _done = true;
                RaiseStateEvent(this, new StateEventArgs(StateStatusCodes.ExitedNormally, Screen.Title, "Logo"));
            }
        }

        public override void Render(object sender)
        {
            // The screen is black; the logo over it is dimmed by its brightness.
            Palette.Fill(0, 0, W, H, SDLColors.FromRgb(0, 0, 0, 255));

            float brightness = Brightness();
            // During the black spells only the black fill is drawn.
            if (brightness <= 0f) return;

            if (_logo != IntPtr.Zero)
            {
                var dst = new SDL.SDL_Rect { x = 0, y = 0, w = W, h = H };
                SDL.SDL_RenderCopy(LastLaunchGame.SdlRenderer, _logo, ref _source, ref dst);
            }
            else
            {
                // The painting could not be loaded: the studio's name stands in for it.
                Fonts.Big("MELVERIX STUDIOS", W / 2, 100, Palette.Hollis, centered: true);
            }

            // A black overlay whose alpha is the missing brightness. For example, brightness 0.25
            // gives alpha 191.
            if (brightness < 1f) Palette.Dim((byte)(255 * (1f - brightness)));
        }

        /// <summary>How bright the logo is now, 0..1: black, the fade-in, the hold, the
        /// fade-out.</summary>
        private float Brightness()
        {
            // The easing maps 0 to 0, 0.5 to 0.5 and 1 to 1, while 0.25 becomes 0.15625.
            float level;
            if (_tick < BlackTicks) level = 0f;
            else if (_tick < BlackTicks + FadeInTicks)
                level = (_tick - BlackTicks) / (float)FadeInTicks;
            else if (_tick < FadeOutStart) level = 1f;
            else level = 1f - Math.Min(1f, (_tick - FadeOutStart) / (float)FadeOutTicks);

            // The fades are eased, not straight lines: they start and end slowly.
            return level * level * (3f - 2f * level);
        }
    }
}
