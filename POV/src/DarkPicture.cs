namespace POV;

/// <summary>
/// Tells a recording that comes out black (a fullscreen game the capture can't see) from a dark
/// scene, on a tiny gray copy of a frame (32 × 18, full range, one byte a pixel).
/// </summary>
public static class DarkPicture
{
    /// <summary>When, after a run starts, the picture is looked at; black on every look is a verdict.</summary>
    public static readonly TimeSpan[] Looks = [TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(7), TimeSpan.FromSeconds(10)];

    /// <summary>A pixel brighter than this is lit.</summary>
    const byte LitLevel = 24;

    /// <summary>Black: nearly nothing lit and a very dark average. A small bright HUD on a dark
    /// scene lights a few pixels, which is enough to be not black.</summary>
    public static bool IsBlack(byte[] pixels)
    {
        var (mean, lit, _) = Stats(pixels);
        return pixels.Length > 0 && mean < 8 && lit < 0.005;
    }

    /// <summary>The mean brightness, the share of lit pixels, and the spread (standard deviation)
    /// of the brightness.</summary>
    public static (double, double, double) Stats(byte[] pixels)
    {
        if (pixels.Length == 0) return (0, 0, 0);
        double sum = 0, squares = 0;
        int lit = 0;
        foreach (byte b in pixels)
        {
            sum += b;
            squares += b * (double)b;
            if (b > LitLevel) lit++;
        }
        double mean = sum / pixels.Length;
        double spread = Math.Sqrt(Math.Max(0, squares / pixels.Length - mean * mean));
        return (mean, lit / (double)pixels.Length, spread);
    }
}
