namespace POV;

/// <summary>One theme: its id, display name, color and image.</summary>
public sealed record ThemeInfo(string Id, string Name, string Color, string Image);
