namespace POV;

/// <summary>
/// An app picked to record beside the first one: its executable and the name shown for it.
/// </summary>
public sealed class PickedApp
{
    public string Exe { get; set; } = "";
    public string Name { get; set; } = "";
}
