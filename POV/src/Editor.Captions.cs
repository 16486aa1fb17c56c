namespace POV;

/// <summary>One transcribed word with its time range and who said it.</summary>
public sealed class EditWord
{
    public double Start { get; set; }
    public double End { get; set; }
    public string Text { get; set; } = "";
    /// <summary>
    /// Words with no other speaker count as the mic.
    /// </summary>
    public string Speaker { get; set; } = "mic";
}

/// <summary>Caption settings for an edit: whether they show, their style, position, size and colors.</summary>
public sealed class EditCaptions
{
    /// <summary>Whether the captions are drawn at all.</summary>
    public bool On { get; set; } = true;

    /// <summary>The caption style; pop by default.</summary>
    public string Preset { get; set; } = "pop";

    /// <summary>Whether words are tinted by who said them.</summary>
    public bool ShowVoice { get; set; } = true;

    /// <summary>Hex color for the tinted voice.</summary>
    public string VoiceColor { get; set; } = "#5CE1FF";

    /// <summary>Vertical position of the captions, as a fraction of the clip's height.</summary>
    public double Y { get; set; } = 0.78;

    /// <summary>Character height as a fraction of the clip's height.</summary>
    public double Size { get; set; } = 0.06;

    /// <summary>Text color, as hex.</summary>
    public string Color { get; set; } = "#FFFFFF";
    /// <summary>The word currently spoken.</summary>
    public string Highlight { get; set; } = "#FFD400";
    /// <summary>Most words shown at once.</summary>
    public int MaxWords { get; set; } = 3;

    /// <summary>Captions drawn in all caps.</summary>
    public bool Upper { get; set; } = true;

    /// <summary>Whether censoring is on.</summary>
    public bool Censor { get; set; } = false;
}
