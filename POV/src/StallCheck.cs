namespace POV;

/// <summary>
/// Notices a recording whose picture has stopped: no new chunk for <see cref="Quiet"/> while the
/// source should be sending frames all the time. It asks for a restart at most
/// <see cref="MaxRestarts"/> times, so a source that truly stopped isn't restarted forever.
/// </summary>
public sealed class StallCheck
{
    public static readonly TimeSpan Quiet = TimeSpan.FromSeconds(10);
    public const int MaxRestarts = 3;

    /// <summary>Restarts asked for so far.</summary>
    public int Restarts { get; private set; }

    /// <summary>True when the recording should be restarted now (and counts it).
    /// <paramref name="lastChunkUtc"/> is when the newest chunk began, null before the first of
    /// this run; <paramref name="steady"/> says the source sends frames even when nothing changes
    /// (a window capture in the background sends none, which is no stall).</summary>
    public bool Stalled(DateTime nowUtc, DateTime? lastChunkUtc, DateTime runStartedUtc, bool steady)
    {
        if (!steady || Restarts >= MaxRestarts) return false;
        // A chunk from before this run started says nothing about this run.
        var last = lastChunkUtc is { } chunk && chunk > runStartedUtc ? chunk : runStartedUtc;
        if (nowUtc - last < Quiet) return false;
        Restarts++;
        return true;
    }
}
