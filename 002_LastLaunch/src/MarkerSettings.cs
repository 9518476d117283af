using System;
using System.Collections.Generic;
using System.Globalization;
using ELVIRO;

namespace LastLaunch
{
    /// <summary>A marker's settings: the <c>(key=value, ...)</c> written after its name in a
    /// level file, kept on <see cref="SpawnData.Properties"/>.  Every level marker the game
    /// acts on reads its settings through here.</summary>
    public static class MarkerSettings
    {
        private static readonly string[] SteamKeys = { "burst", "rest", "start" };
        private static readonly string[] ShockKeys = { "on", "off", "start", "always", "color", "colour", "name" };

        /// <summary>The markers the game reads settings from, with the keys each one reads.</summary>
        public static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["door"] = new[] { "key", "name" },
            ["doorlocked"] = new[] { "key", "name" },
            ["doorpanel"] = new[] { "door", "key" },
            ["keypass"] = new[] { "key" },
            ["steam"] = SteamKeys,
            ["steamdown"] = SteamKeys,
            ["steamleft"] = SteamKeys,
            ["steamright"] = SteamKeys,
            ["junkchute"] = new[] { "every", "start" },
            ["sparks"] = new[] { "every", "start" },
            ["lift"] = new[] { "key" },
            ["liftauto"] = new[] { "wait", "key" },
            ["story"] = new[] { "text", "repeat", "pause" },
            ["terminal"] = new[] { "shock", "conveyor", "time" },
            ["conveyor"] = new[] { "name" },
            ["shock"] = ShockKeys,
            ["shockdown"] = ShockKeys,
        };

        /// <summary>Lines for the log about settings the game does not read: the file may be
        /// old, or a setting may be misspelt.</summary>
        public static void CheckAll(TileMapData data, string file)
        {
            if (data.Spawns == null) return;
            foreach (var marker in data.Spawns)
            {
                if (marker == null || !marker.HasProperties) continue;
                if (!Known.TryGetValue(marker.Type, out var keys))
                {
                    Console.WriteLine($"{file}: the {marker.Type} marker at ({marker.X}, {marker.Y}) has settings " +
                        $"({string.Join(", ", marker.Properties.Keys)}), but {marker.Type} markers read none; ignored.");
                    continue;
                }
                foreach (var key in marker.Properties.Keys)
                {
                    if (Array.IndexOf(keys, key) >= 0) continue;
                    Console.WriteLine($"{file}: the {marker.Type} marker at ({marker.X}, {marker.Y}) has a setting " +
                        $"\"{key}\" the game does not read; ignored. {marker.Type} markers read: {string.Join(", ", keys)}.");
                }
            }
        }

        /// <summary>The setting's text, or null when the marker has none.</summary>
        public static string? Text(SpawnData marker, string key) => marker.GetProperty(key);

        /// <summary>A setting's time in ticks: seconds, or a range <c>min-max</c>, e.g.
        /// <c>5-15</c>.  <paramref name="fallback"/> when the marker leaves it out or it is
        /// not a time of at least <paramref name="minSeconds"/>.</summary>
        public static Timing Seconds(SpawnData marker, string key, Timing fallback, string file, float minSeconds)
        {
            string? text = marker.GetProperty(key);
            if (text == null) return fallback;
            if (!TryParseSeconds(text, minSeconds, out var timing))
            {
                Console.WriteLine($"{file}: the {marker.Type} marker at ({marker.X}, {marker.Y}) has {key} = \"{text}\": " +
                    $"not a time of at least {minSeconds.ToString(CultureInfo.InvariantCulture)} s (write 3, 2.5 or a range like 2-4); using the default.");
                return fallback;
            }
            return timing;
        }

        /// <summary>The reading behind <see cref="Seconds"/>: a single time (both ends the
        /// same) or <c>min-max</c>; false for anything else, or for a time under
        /// <paramref name="minSeconds"/>.</summary>
        public static bool TryParseSeconds(string text, float minSeconds, out Timing timing)
        {
            timing = default;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();

            bool ok;
            float min;
            float max;
            int dash = text.IndexOf('-', 1); // from 1: a leading minus is a sign, not a range
            if (dash > 0)
                ok = TryNumber(text.Substring(0, dash), out min) & TryNumber(text.Substring(dash + 1), out max);
            else
                ok = TryNumber(text, out min) & TryNumber(text, out max);

            if (!ok || min < minSeconds || max < minSeconds) return false;
            timing = new Timing(ToTicks(min), ToTicks(max));
            return true;
        }

        /// <summary>A single time in ticks: null when the marker leaves it out or it is not
        /// a time of 0 s or more.</summary>
        public static int? SecondsOnce(SpawnData marker, string key, string file)
        {
            string? text = marker.GetProperty(key);
            if (text == null) return null;
            if (!TryNumber(text, out float seconds) || seconds < 0)
            {
                Console.WriteLine($"{file}: the {marker.Type} marker at ({marker.X}, {marker.Y}) has {key} = \"{text}\": not a time of " +
                    "0 s or more; ignored.");
                return null;
            }
            return ToTicks(seconds);
        }

        private static bool TryNumber(string text, out float value) => float.TryParse(
            text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
            !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>Seconds in game ticks.</summary>
        private static int ToTicks(float seconds) => GameTime.Ticks(seconds);
    }
}
