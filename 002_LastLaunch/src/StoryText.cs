namespace LastLaunch;

/// <summary>Storybeat text: who is saying it, and what they are saying.</summary>
public sealed class StoryEntry
{
    /// <summary>
    /// The named speaker, in their colour - or null for a line that is nobody's
    /// voice.
    /// </summary>
    public string Speaker { get; }

    public string Text { get; }

    public StoryEntry(string speaker, string text)
    {
        this.Speaker = speaker;
        this.Text = text;
    }
}

/// <summary>Text for a storybeat's id - separated from the data so the wording there stays readable.</summary>
public static class StoryText
{
    /// <summary>
    /// Ids match whatever their case.
    /// </summary>
    private static readonly Dictionary<string, StoryEntry> Entries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["vault_wake"] = new("WREN", "Cold... how long was I under? The cryo hall is dark, and the core is shaking the whole vault."),
        ["vault_hollis"] = new("HOL-15", "Pod 7 occupant revived. Core stability: falling. Recommendation: evacuate. I will accompany you."),
        ["vault_lava"] = new(null, "Molten slag has broken through the lower decks. Wren cannot cross it; HOL-15's frame might."),
        ["vault_crawlspace"] = new("WREN", "A maintenance duct. Too low for HOL-15... I'll have to go through on my own."),
        ["vault_landing"] = new("HOL-15", "Upper decks reached. Core instability rising. The exit hatch is five decks above us. Recommendation: do not stop."),
        ["vault_gallery"] = new("HOL-15", "High-voltage barriers. My frame can take the current; yours cannot. I will find the power controls. Wait for my signal."),
        ["vault_hatch"] = new("WREN", "There's the hatch! The barrier's still live... HOL-15, cut the power and run!"),
    };

    /// <summary>The text for an id, case-insensitively; null for an id that is not there.</summary>
    public static StoryEntry Get(string id) => id is not null && Entries.TryGetValue(id.Trim(), out StoryEntry? entry) ? entry : null;

    /// <summary>
    /// This keeps the same trimming and case rules as Get.
    /// </summary>
    public static bool Has(string id) => Get(id) is not null;
}
