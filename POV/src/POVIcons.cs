namespace POV;

/// <summary>Glyphs of the icon font (Segoe Fluent Icons / MDL2) that settings pages name by meaning.</summary>
public static class POVIcons
{
    public const string Check = "\uE73E";      // CheckMark
    public const string Broadcast = "\uE93E";  // Streaming, the same sign the Live page wears
}

/// <summary>The sign on the Discord bot's settings page: the icon font has no Discord logo, so chat bubbles stand in.</summary>
public static class DiscordIcon
{
    public const string Glyph = "\uE8F2";       // ChatBubbles
}
