using System;
using ELVIRO;

namespace LastLaunch
{
    /// <summary>The one theme behind the whole game: one looping file, sounds/theme.ogg,
    /// runs from the title straight through the levels.  Changes of level are fades, never
    /// cuts: <see cref="SetLevel"/> sets the target and <see cref="Update"/> eases toward it
    /// once a tick.</summary>
    public static class Music
    {
        /// <summary>The resting level with the title screen up.</summary>
        public const float TitleLevel = 0.8f;

        /// <summary>The resting level while a level plays: lower, so it sits under the
        /// gameplay sounds.</summary>
        public const float PlayLevel = 0.36f;

        /// <summary>The resting level behind an open menu (paused, end of level).</summary>
        public const float PausedLevel = 0.2f;

        private const string Theme = "sounds/theme.ogg";

        private const float FadePerTick = 1.0f / 90f; // a full fade takes 90 ticks

        private static float _current;
        private static float _target;
        private static bool _muted;
        private static bool _missing;

        public static bool Muted => _muted;

        /// <summary>Starts the theme, silent, fading in toward <paramref name="level"/>; if it
        /// already plays, only the target changes.</summary>
        public static void PlayTheme(float level)
        {
            _target = level;
            if (_missing || MusicPlayer.Current == Theme) return;
            byte[]? bytes = GameAssets.ReadBytes(Theme);
            if (bytes == null)
            {
                Console.WriteLine($"Music {Theme} is not in Assets; no music.");
                _missing = true;
                return;
            }
            _current = 0f;
            MusicPlayer.Volume = 0f; // starts silent and fades in
            if (!MusicPlayer.Play(bytes, Theme, loop: true)) _missing = true;
        }

        /// <summary>Ducks or raises the theme: game vs. menus, paused vs. not.</summary>
        public static void SetLevel(float level)
        {
            _target = level;
        }

        /// <summary>Mutes and restores the theme.</summary>
        public static void ToggleMute() => _muted = !_muted;

        /// <summary>Eases the volume toward the target, once per tick.</summary>
        public static void Update()
        {
            float wanted = _muted ? 0f : _target;
            if (Math.Abs(wanted - _current) < 0.0001f) return;

            _current += Math.Clamp(wanted - _current, -FadePerTick, FadePerTick);
            MusicPlayer.Volume = _current;
        }

        /// <summary>End of run only: stops the music player.</summary>
        public static void Shutdown() => MusicPlayer.Shutdown();
    }
}
