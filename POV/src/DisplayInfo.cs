namespace POV;

/// <summary>A monitor POV can capture.</summary>
public sealed record DisplayInfo(
    string DeviceName,   // "\\\\.\\DISPLAY2" — what we record from and what we match against
    string? Adapter,     // "NVIDIA GeForce RTX 4080"
    int Width,
    int Height,
    int RefreshHz,
    bool Primary);
