using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ELVIRO;

/// <summary>
/// Font data request for <see cref="BitmapFont"/>.
/// </summary>
public class FontData
{
    /// <summary>The image file name.</summary>
    [JsonPropertyName("Filename")]
    public string Filename { get; set; }
    /// <summary>
    /// The number of row in the picture <c>Filename</c>.
    /// </summary>
    [JsonPropertyName("Rows")]
    public int Rows { get; set; }
    /// <summary>
    /// The number of column in the picture <c>Filename</c>.
    /// </summary>
    [JsonPropertyName("Columns")]
    public int Columns { get; set; }
    /// <summary>
    /// This maps characters (such as <c>'a'</c> or <c>'X'</c>) to a tile index.<br/>
    /// This Dictionary contains a mapping of characters to
    /// tiles, using <c>tile = character position</c> as a basis.<br />
    /// <para>
    /// For instance, assume that the five characters <c>'*'</c>, <c>'_'</c>, (blank), <c>'#'</c> and <c>'+'</c> are
    /// are all aligned to the left:<br />
    /// The tiles <c>0, 1, 2, 3, 4</c> would correspond to <c>'*'</c>, <c>'_'</c>,(blank), <c>'#'</c> and <c>'+'</c>, respectively.<br />
    /// </para>
    /// </summary>
    [JsonPropertyName("Charmap")]
    public Dictionary<char, int> Charmap { get; set; }
    /// <summary>
    /// This provides for the width of each character when rendered (even if the character is blank).<br/>
    /// This Dictionary contains a mapping of characters to floats to specify how the width of a character should be scaled
    /// when drawn. For example
    /// <code>
    /// . = 0.25f
    /// A = 4f
    /// </code>
    /// <para>
    /// would mean that the width of font tile corresponding to the <c>'.'</c> would be 25% of what it normally would be, and
    /// if a font tile <c>'A'</c> were an 8 by 8 sprite, it be rendered 4 times as wide (32x8) instead of being 8x8.
    /// </para>
    /// <para>This is useful to mimic proportional fonts.</para>
    /// </summary>
    [JsonPropertyName("Spacemap")]
    public Dictionary<char, float> Spacemap { get; set; }
}
