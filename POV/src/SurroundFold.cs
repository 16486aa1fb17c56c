namespace POV;

/// <summary>
/// The surround-to-stereo fold, frame by frame, for the desktop audio path.
/// </summary>
public static class SurroundFold
{
    public static void Fold(ReadOnlySpan<float> frame, ref float left, ref float right)
    {
        int c = frame.Length;
        // Extra channels are added at 0.7071, about -3 dB. With six or more channels, index 3 is
        // never added.
        if (c == 4) { left += frame[2] * 0.7071f; right += frame[3] * 0.7071f; return; }
        if (c >= 3) { float center = frame[2] * 0.7071f; left += center; right += center; }
        if (c == 5) { left += frame[3] * 0.7071f; right += frame[4] * 0.7071f; return; }
        if (c >= 6) { left += frame[4] * 0.7071f; right += frame[5] * 0.7071f; }
        if (c >= 8) { left += frame[6] * 0.7071f; right += frame[7] * 0.7071f; }
    }
}
