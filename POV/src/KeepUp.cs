namespace POV;

/// <summary>
/// Decides when recording can't keep up with the game and should step down to lighter settings:
/// the recording falling further and further behind real time, or (for a source that sends every
/// frame) far fewer frames than asked for, seen on several samples in a row. Samples taken while a
/// clip saves don't count: the save competes for the same disk and processor.
/// </summary>
public sealed class KeepUp
{
    /// <summary>Seconds behind real time that count as not keeping up.</summary>
    const double LagLimit = 3;
    /// <summary>Below this share of the asked-for frame rate counts as not keeping up.</summary>
    const double FpsShare = 0.75;
    const int Needed = 2;

    int behind;
    int slow;
    double lastLag;

    /// <summary>One sample (every few seconds); true when it is time to step down.</summary>
    public bool Sample(DateTime now, double? lagSeconds, double fps, int targetFps, bool steady, bool saving)
    {
        if (saving)
        {
            behind = slow = 0;
            return false;
        }
        // Behind and still falling back: a lag that holds still is latency, not a pile-up.
        if (lagSeconds is double lag)
        {
            behind = lag > LagLimit && lag > lastLag ? behind + 1 : 0;
            lastLag = lag;
        }
        else behind = 0;
        // A window capture sends frames only when the picture changes, so its rate says nothing.
        slow = steady && fps > 0 && targetFps > 0 && fps < targetFps * FpsShare ? slow + 1 : 0;
        if (behind < Needed && slow < Needed + 1) return false;
        behind = slow = 0;
        lastLag = 0;
        return true;
    }
}
