using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ELVIRO;

namespace LastLaunch
{
    /// <summary>What the player has done this run: score and the last checkpoint reached.</summary>
    public sealed class Progress
    {
        // Scoring - shown on the results screen.
        public const int CrawlerPoints = 100;   // per crawler killed
        public const int GuardPoints = 200;     // per guard killed
        public const int HunterPoints = 300;    // per hunter killed
        public const int DronePoints = 250;     // per drone destroyed
        public const int ItemPoints = 50;       // hidden item found
        public const int PowerCellPoints = 50;  // power cell picked up
        public const int UnlockPoints = 100;    // unlock machine activated
        public const int LevelClearPoints = 1000; // reaching the end of a level

        /// <summary>
        /// Shared by the whole game; null until a run is created or loaded.
        /// </summary>
        public static Progress? Current { get; set; }

        /// <summary>Save slot (1..3) this run writes into; 0 when the game hasn't been started yet.</summary>
        public int Slot { get; set; }
        public string Level { get; set; }
        public string? LevelName { get; set; }
        public int Score { get; set; }
        /// <summary>Total time played in 60 Hz ticks; saved with the file.</summary>
        public long PlayTicks { get; set; }

        /// <summary>How often each character has respawned.</summary>
        public int WrenRespawns { get; set; }
        public int HollisRespawns { get; set; }

        /// <summary>Reached the end of the game.</summary>
        public bool Completed { get; set; }

        /// <summary>
        /// Nothing is written yet; the first save happens at BeginLevel or Save.
        /// </summary>
        public static Progress NewRun(int slot, string level) => new() { Slot = slot, Level = level };

        /// <summary>
        /// Score never goes below zero. Add(-300) at 200 gives 0.
        /// </summary>
        public void Add(int points) => Score = Math.Max(0, Score + points);

        public void BeginLevel(string level, string levelName)
        {
            Level = level;
            LevelName = levelName;
            // Nothing of last level's travel carries over; the save is *about* this level.
            Checkpoint = null;
            // Saves at once, so the slot holds the new level with no checkpoint. With Slot 0 this
            // writes nothing.
            Save();
        }

        /// <summary>The most recent checkpoint reached; cleared when a level begins.</summary>
        public Checkpoint? Checkpoint { get; set; }

        /// <summary>Write this run to its save slot. False if the game never started - no file.</summary>
        public bool Save() => Slot >= 1 && SaveSlots.Write(this);

        // ____________________________________________________ save slots
        // Three JSON save files (save1.json .. save3.json) alongside the controller bindings.
    }

    public static class SaveSlots
    {
        public const int Count = 3;           // how many save slots there are
        /// <summary>
        /// Read refuses files with a higher Version. Lower or equal versions are read as they are.
        /// </summary>
        private const int Version = 1;        // bump (and handle old files) if the format ever changes

        /// <summary>Where save{slot}.json lives - next to the controller bindings.</summary>
        public static string FileFor(int slot) => Path.Combine(Bindings.Folder, "save" + slot + ".json");

        /// <summary>One slot, or null when it is empty / unreadable (the picker shows it as "empty").</summary>
        public static Progress? Read(int slot, out DateTime savedUtc)
        {
            // Stays default whenever null is returned.
            savedUtc = default;
            string path = FileFor(slot);
            if (!File.Exists(path)) return null;
            try
            {
                var f = JsonSerializer.Deserialize<SaveFile>(File.ReadAllText(path));
                // A file that parses but has no level, or comes from a newer format, is treated
                // the same as an empty slot.
                if (f == null || string.IsNullOrWhiteSpace(f.Level) || f.Version > Version)
                {
                    Console.WriteLine($"Save slot {slot} ({path}) is not a save this version of the game can read; shown as empty.");
                    return null;
                }
                savedUtc = f.SavedUtc;
                // The slot comes from the file name, not the file. Counts are clamped so a
                // hand-edited negative value cannot get into the run.
                return new Progress
                {
                    Slot = slot,
                    Level = f.Level, LevelName = f.LevelName, Score = Math.Max(0, f.Score),
                    PlayTicks = Math.Max(0, f.PlayTicks),
                    Checkpoint = f.Checkpoint,
                    WrenRespawns = Math.Max(0, f.WrenRespawns), HollisRespawns = Math.Max(0, f.HollisRespawns), Completed = f.Completed,
                };
            }
            catch (Exception e)
            {
                Console.WriteLine($"Could not read save slot {slot} ({path}): {e.Message}. Shown as empty.");
                return null;
            }
        }

        /// <summary>
        /// This parses the whole file each time, so Any reads up to Count files.
        /// </summary>
        public static bool Used(int slot) => Read(slot, out _) != null;

        /// <summary>Is there at least one readable save slot?</summary>
        public static bool Any()
        {
            for (int slot = 1; slot <= Count; slot++)
                if (Used(slot)) return true;
            return false;
        }

        /// <summary>Write to the slot that produced this run. False if the file could not be written.</summary>
        public static bool Write(Progress p)
        {
            string path = FileFor(p.Slot);
            try
            {
                // Creates the folder on first save; does nothing if it already exists.
                Directory.CreateDirectory(Bindings.Folder);
                var f = new SaveFile
                {
                    Version = Version, Level = p.Level, LevelName = p.LevelName, Score = p.Score,
                    PlayTicks = p.PlayTicks, Checkpoint = p.Checkpoint,
                    WrenRespawns = p.WrenRespawns, HollisRespawns = p.HollisRespawns, Completed = p.Completed,
                    SavedUtc = DateTime.UtcNow,
                };
                // Written to a side file first and then moved over the real one. A failed write
                // leaves the previous save in place.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(f, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, path, overwrite: true);   // a whole file or the previous one - never half a write
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine($"Could not save to slot {p.Slot} ({path}): {e.Message}");
                return false;
            }
        }

        public static void Clear(int slot)
        {
            // A missing file is not an error for File.Delete. Only other failures get logged.
            try { File.Delete(FileFor(slot)); }
            catch (Exception e) { Console.WriteLine($"Could not clear save slot {slot}: {e.Message}"); }
        }

        /// <summary>
        /// The on-disk shape. It has Version and SavedUtc, which Progress lacks, and no Slot.
        /// </summary>
        private sealed class SaveFile
        {
            public int Version { get; set; }
            public string Level { get; set; }
            public string? LevelName { get; set; }
            public int Score { get; set; }
            public long PlayTicks { get; set; }
            public int WrenRespawns { get; set; }
            public int HollisRespawns { get; set; }
            public bool Completed { get; set; }       // reached the end of the game
            public DateTime SavedUtc { get; set; }    // shown as date + time on the title screen
            public Checkpoint? Checkpoint { get; set; }
        }
    }

    /// <summary>
    /// Where to restart: which save point, where each character stood, and which pickups
    /// and enemies were already gone, and the state of doors and machines.
    /// </summary>
    public sealed class Checkpoint
    {
        public string? SavePoint { get; set; }
        public float WrenHealth { get; set; }
        public float HollisBattery { get; set; }
        public int Selected { get; set; }
        /// <summary>
        /// Lists start empty, so a file that leaves one out reads back as an empty list.
        /// </summary>
        public List<SavedItem> Inventory { get; set; } = new();
        public List<SavedItem> Items { get; set; } = new();
        public List<string> CellsCollected { get; set; } = new();
        public List<string> EnemiesGone { get; set; } = new();
        public List<SavedMachine> Doors { get; set; } = new();
        public List<SavedMachine> Lifts { get; set; } = new();
        /// <summary>Conveyor belts: which one has been switched off (the rest run as placed).</summary>
        public List<SavedMachine> Conveyors { get; set; } = new();
        /// <summary>Shock barriers: which ones have been switched off.</summary>
        public List<SavedMachine> ShockBarriers { get; set; } = new();
        public List<string> SavePointsUsed { get; set; } = new();
        /// <summary>Story pages already shown for this level - so a death and respawn doesn't show them again.</summary>
        public List<string> StoriesSeen { get; set; } = new();
    }

    public sealed class SavedItem
    {
        public string Kind { get; set; }
        public string? Key { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        /// <summary>Whether picking it up scores points.</summary>
        public bool Scores { get; set; }
    }

    public sealed class SavedMachine
    {
        /// <summary>
        /// Matches the id of the door, lift, conveyor or barrier in the level.
        /// </summary>
        public string Id { get; set; } // Door / Lift / Conveyor / shock barrier id
        public bool Unlocked { get; set; }   // a door or lift no longer locked
        /// <summary>Door: open / closed; lift: its stop, 0 or 1; conveyor: its setting; shock barrier: on / off.</summary>
        public string? State { get; set; }
    }
}
