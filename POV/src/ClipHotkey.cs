namespace POV;

/// <summary>
/// One extra clip hotkey: its key combination and how many seconds it saves.
/// </summary>
public sealed class ClipHotkey
{
    public string Keys { get; set; } = "";
    public int Seconds { get; set; } = 60;
}
