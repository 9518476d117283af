using System;
using System.Collections.Generic;
using System.Drawing;
using ELVIRO;

namespace LastLaunch;

/// <summary>Named sound effects and the sample pool that plays them.</summary>
public static class Sfx
{
    private static readonly SoundPool Pool = new();

    // The sounds the game reaches for that are not in Assets yet, each with the one
    // it borrows (or null for silence) and the volume that borrowing plays at.
    // Adding the file is how a sound gets finished: the swap is automatic.
    private static readonly Dictionary<string, (string? Play, float Volume)> StandIns = new();
    private static readonly List<string> Waiting = new();
    private static PointF[] _listeners = Array.Empty<PointF>();

    /// <summary>Load every effect. Call once, after ELVIRO.Game.Initialize.</summary>
    public static void Load()
    {
        // Common sounds get several parallel copies so a fast weapon
        // doesn't clip itself; rare ones get one to save memory.
        Add(ElectricSpark, copies: 3, 0.8f);
        Add(Quake, copies: 1, 1.0f);
        Add(Debris, copies: 4, 0.7f);
        Add(WrenStep, copies: 3, 0.6f);
        Add(Crawler, copies: 3, 0.5f);
        Add(Grunt, copies: 2, 0.9f);
        Add(Door, copies: 2, 0.7f);
        Add(DoorUnlock, copies: 1, 0.8f);
        Add(DoorDenied, copies: 1, 0.7f);
        Add(Conveyor, copies: 2, 0.5f);
        Add(Terminal, copies: 1, 0.7f);
        Add(Sizzle, copies: 3, 0.8f);
        Add(JunkChute, copies: 2, 0.7f);
        Add(JunkLand, copies: 4, 0.6f);
        Add(SentinelAlert, copies: 2, 0.8f);
        Add(Drone, copies: 3, 0.45f);
        Add(Steam, copies: 4, 0.55f);
        Add(Shock, copies: 4, 0.55f);
        Add(EvacWarning, copies: 1, 0.7f);
        Add(ItemDrop, copies: 2, 0.6f);
        Add(ItemLand, copies: 3, 0.55f);

        // Not built yet: the untouched sound and the one it borrows for now.
        Add(Pistol, copies: 3, 0.8f, ElectricSpark, 0.45f);
        Add(SavePoint, copies: 1, 0.8f, Terminal, 1f);
        Add(BoltHit, copies: 3, 0.8f, ElectricSpark, 1f);
        Add(CrawlerDie, copies: 2, 0.9f, Debris, 1f);
        Add(Land, copies: 2, 0.9f, Debris, 1f);

        // The title screen: a menu blip for moving the selection, a confirm
        // for choosing.
        Add(MenuMove, copies: 2, 0.6f, WrenStep, 0.4f);
        Add(MenuSelect, copies: 2, 0.7f, ElectricSpark, 0.4f);

        // Not built yet, with nothing to borrow: silent until their files arrive.
        Add(HollisStep, copies: 3, 0.6f, null, 0f);
        Add(HollisHit, copies: 2, 0.9f, null, 0f);
        Add(Lift, copies: 2, 0.6f, null, 0f);
        Add(Pickup, copies: 2, 0.8f, null, 0f);
        Add(Heal, copies: 1, 0.8f, null, 0f);
        Add(PowerCellPickup, copies: 2, 0.8f, null, 0f);
        Add(Jump, copies: 2, 0.6f, null, 0f);
        Add(WrenDown, copies: 1, 1.0f, null, 0f);
        Add(LevelClear, copies: 1, 1.0f, null, 0f);
        Add(Pause, copies: 1, 0.7f, null, 0f);
        Add(LavaLoop, copies: 2, 0.6f, null, 0f);
        Add(SentinelStep, copies: 3, 0.5f, null, 0f);
        Add(SentinelDie, copies: 2, 0.9f, Debris, 1f);

        // The list covers both borrowed and silent sounds, and it is printed once each time Load
        // runs.
        if (Waiting.Count > 0)
        {
            Console.WriteLine("Sounds hooked up but not in Assets/sounds yet (stand-in or silent until added): " + string.Join(", ", Waiting) + ".");
        }
    }

    /// <summary>Load an effect only if its file is really in Assets; otherwise
    /// every Play(name) plays the stand-in instead (or nothing, when there is
    /// none), and the name is listed in the warning.</summary>
    private static void Add(string name, int copies, float volume, string? standIn, float standInVolume)
    {
        if (GameAssets.Exists($"sounds/{name}.wav"))
        {
            Add(name, copies, volume);
            return;
        }

        Waiting.Add($"{name}.wav");
        StandIns[name] = (standIn, standInVolume);
    }

    /// <summary>The target a Play name resolves to today, with the volume a
    /// stand-in is scaled by; a null target means silence.</summary>
    private static (string? Play, float Volume) Resolve(string name)
    {
        return StandIns.TryGetValue(name, out var standIn) ? standIn : (name, 1f);
    }

    /// <summary>True when a sound's own file is really there: not a stand-in,
    /// not silence.</summary>
    public static bool Has(string name)
    {
        // This checks the file itself, not StandIns, so it stays correct even if Load has not run.
        return GameAssets.Exists($"sounds/{name}.wav");   // a stand-in is only set where this file is missing
    }

    private static void Add(string name, int copies, float volume)
    {
        string file = $"sounds/{name}.wav";
        byte[]? bytes = GameAssets.ReadBytes(file);
        if (bytes == null)
        {
            Console.WriteLine($"Sound {file} is not in Assets; it will be silent.");
        }

        Pool.Add(name, bytes, "wav", copies, volume);
    }

    /// <summary>Play an effect by name. Unknown names are silently ignored,
    /// so callers don't need to check.</summary>
    public static void Play(string name)
    {
        Play(name, 1.0f);
    }

    /// <summary>Play an effect, scaled by the given volume.</summary>
    public static void Play(string name, float volume)
    {
        (string? target, float volumeScale) = Resolve(name);
        if (target != null)
        {
            Pool.Play(target, volume * volumeScale);
        }
    }

    /// <summary>Play an effect at a place in the level, as loud as VolumeAt
    /// says. Returns whether it sounded at all.</summary>
    public static bool PlayAt(string name, PointF where)
    {
        (string? target, float volumeScale) = Resolve(name);
        float volume = VolumeAt(where) * volumeScale;
        // Faint sounds under 0.01 are skipped and reported as not sounding, so callers can tell a
        // missed cue from a played one.
        if (target == null || volume <= 0.01f)
        {
            return false;
        }

        return Pool.Play(target, volume);
    }

    /// <summary>How loud a place in the level is from the nearest listener: full
    /// within 48px, then fading out to silence at 320px. Vertical distance counts
    /// double, so a floor or ceiling away doesn't sound as close as the same
    /// distance sideways.</summary>
    public static float VolumeAt(PointF where)
    {
        // With no listeners set, everything plays at full volume rather than silence.
        if (_listeners.Length == 0)
        {
            return 1.0f;
        }

        float nearest = float.MaxValue;
        foreach (var p in _listeners)
        {
            float dx = where.X - p.X;
            // Doubling dy makes a listener 100px straight above sound as far away as one 200px to
            // the side.
            float dy = (where.Y - p.Y) * VerticalWeight;
            nearest = Math.Min(nearest, (float)Math.Sqrt((dx * dx) + (dy * dy)));
        }

        // Worked example: nearest 184px gives (184 - 48) / (320 - 48) = 0.5, then (1 - 0.5)² =
        // 0.25. Anything at 48px or closer is 1, and anything at 320px or beyond is 0. Squaring
        // makes the fade drop off fast just past 48px.
        float distance = Math.Clamp((nearest - FullVolumeWithin) / (HearingRange - FullVolumeWithin), 0f, 1f);
        return (1f - distance) * (1f - distance);
    }

    /// <summary>Set where the listeners are for PlayAt.</summary>
    public static void SetListeners(params PointF[] points)
    {
        // The given array is kept as is, not copied, so later changes to it move the listeners.
        // Null clears them, which means full volume everywhere.
        _listeners = points ?? Array.Empty<PointF>();
    }

    /// <summary>Shut the sample pool down.</summary>
    public static void Shutdown()
    {
        Pool.Shutdown();
    }

    public const string ElectricSpark = "electricspark";
    public const string Quake = "quake";
    public const string Debris = "debris";
    public const string WrenStep = "wrenstep";
    public const string Crawler = "crawler";
    public const string Door = "door";
    public const string DoorUnlock = "doorunlock";
    public const string DoorDenied = "doordenied";
    public const string Conveyor = "conveyor";
    public const string Terminal = "terminal";
    public const string Sizzle = "sizzle";
    public const string JunkChute = "junkchute";
    public const string JunkLand = "junkland";
    public const string Pistol = "pistol";
    public const string BoltHit = "bolthit";
    public const string CrawlerDie = "crawlerdie";
    public const string Land = "land";
    public const string MenuMove = "menumove";
    public const string MenuSelect = "menuselect";
    public const string HollisStep = "hollisstep";
    public const string HollisHit = "hollishit";
    public const string Lift = "lift";
    public const string Pickup = "pickup";
    public const string Heal = "heal";
    public const string PowerCellPickup = "powercell";
    public const string Jump = "jump";
    public const string WrenDown = "wrendown";
    public const string LevelClear = "levelclear";
    public const string Pause = "pause";
    public const string SentinelAlert = "sentinelalert";
    public const string Drone = "drone";
    public const string SentinelStep = "sentinelstep";
    public const string SentinelDie = "sentineldie";
    public const string ItemDrop = "itemdrop";
    public const string ItemLand = "itemland";
    public const string SavePoint = "savepoint";
    public const string EvacWarning = "evacwarning";
    public const string Steam = "steam";
    public const string Shock = "shock";
    public const string LavaLoop = "lavaloop";
    // How close a listener is before things are as loud as they get, and where
    // they fall silent, in px.
    public const float FullVolumeWithin = 48f;
    public const float HearingRange = 320f;
    private const float VerticalWeight = 2.0f;
    public const string Grunt = "grunt";

    // Story sounds, by id, loaded on first use from a WAV or OGG in this folder
    // through the same pool as the effects.
    public const string StoryFolder = "sounds/story/";
    /// <summary>
    /// Ids are matched case-insensitively here, and the pool key is lowercased, so "Intro" and
    /// "intro" share one entry.
    /// </summary>
    private static readonly Dictionary<string, bool> StorySounds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Load a story sound lazily; true when its pool is ready to play.</summary>
    public static bool LoadStory(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        id = id.Trim();
        // Misses are cached as false too, so a missing story file is searched for only once per
        // id.
        if (StorySounds.TryGetValue(id, out bool loaded))
        {
            return loaded;
        }

        loaded = false;
        // WAV is tried first, so when both files exist the OGG is never used.
        foreach (string extension in new[] { "wav", "ogg" })
        {
            string file = $"{StoryFolder}{id}.{extension}";
            if (GameAssets.Exists(file))
            {
                // The "story:" prefix keeps story ids from colliding with effect names in the
                // shared pool.
                loaded = Pool.Add("story:" + id.ToLowerInvariant(), GameAssets.ReadBytes(file), extension, 1, 1f);
                break;
            }
        }

        StorySounds[id] = loaded;
        return loaded;
    }

    public static void PlayStory(string id)
    {
        if (LoadStory(id))
        {
            // The key must be built exactly as in LoadStory, trimmed and lowercased, or it names
            // nothing in the pool.
            Pool.Play("story:" + id.Trim().ToLowerInvariant());
        }
    }
}
