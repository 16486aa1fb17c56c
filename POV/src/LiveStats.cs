/*
 * Sealed positional record holding one snapshot of elapsed time, rates, frame counts and a
 * per-output list.
 */
using System;
using System.Collections.Generic;

namespace POV
{
    /// <summary>
    /// Record equality compares Outputs by list reference, not by its elements.
    /// </summary>
    public sealed record LiveStats
    (
        TimeSpan Live,
        double Fps,
        double Kbps,
        long Dropped,
        long Frames,
        double Speed,
        double Congestion,
        IReadOnlyList<LiveOutputStats> Outputs
    );
}
