namespace POV;

/// <summary>Webcam bubble settings.</summary>
public sealed class EditCamera
{
    public bool Show { get; set; } = true;
    public string Shape { get; set; } = "square";
    public double X { get; set; } = .97;
    public double Y { get; set; } = .95;
    public double Size { get; set; } = .24;
    public int OffsetMs { get; set; } // nudges the bubble against the screen capture
    public double Split { get; set; } = .35;
    public bool Mirror { get; set; }
}
