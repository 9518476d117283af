namespace LastLaunch;

/// <summary>
/// A beat of the story sitting in the room: a place that says something when a
/// body comes to stand on it.
/// </summary>
public sealed class StoryMarker
{
    private bool _occupied; // edge-triggered: the beat fires once per arrival, not every frame

    public StoryMarker(System.Drawing.Point feet, int tileWidth, int tileHeight, string id, string textId, bool repeat, bool pause)
    {
        this.Id = id;
        this.TextId = textId;
        this.Repeat = repeat;
        this.Pause = pause;

        // One tile wide and three tiles tall, from the feet up.
        this.Area = new System.Drawing.Rectangle(feet.X - tileWidth / 2, feet.Y - tileHeight * 3, tileWidth, tileHeight * 3);
    }

    public string Id { get; }

    /// <summary>The line of story this says.</summary>
    public string TextId { get; }

    public bool Repeat { get; }

    /// <summary>Whether the game stops while it is read.</summary>
    public bool Pause { get; }

    public System.Drawing.Rectangle Area { get; }

    public bool Seen { get; set; }

    /// <summary>
    /// Whether the beat fires this frame: some body is standing in the area,
    /// which it was not last frame, and if it has already been seen once then
    /// only a <see cref="Repeat"/> marker will fire again.
    /// </summary>
    public bool Check(System.Collections.Generic.IEnumerable<System.Drawing.Rectangle> bodies)
    {
        bool inside = false;
        foreach (System.Drawing.Rectangle body in bodies)
        {
            if (body.IntersectsWith(this.Area))
            {
                inside = true;
                break;
            }
        }

        // _occupied is updated even when nothing fires, so a seen marker still tracks presence. A
        // repeat marker fires again only after every body has left and one comes back.
        bool fire = inside && !this._occupied && (!this.Seen || this.Repeat);
        this._occupied = inside;
        if (fire)
        {
            this.Seen = true;
        }

        return fire;
    }
}
