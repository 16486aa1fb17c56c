using System.IO;

namespace POV;

/// <summary>
/// Why a clip wasn't saved, in words: the reason recording is off when a save is asked for, the
/// kind of failure when one goes wrong, and the title and text the overlay shows for each. Also the
/// sums a save rests on: how long to let recording catch up first, how long the copy may take, and
/// how much free space it needs at its peak.
/// </summary>
public static class SaveCheck
{
    /// <summary>What the app knows when a save is asked for while nothing records.</summary>
    public sealed record State(bool RecordingOff, bool PausedByUser, bool OffOnlyGames, string? CardWaiting, string? StartError);

    /// <summary>The reason, most telling first, and the detail that goes with it (the card's or the
    /// start's problem).</summary>
    public static (NotSaved, string?) WhyNotRecording(State state)
    {
        if (state.RecordingOff) return (NotSaved.RecordingOff, null);
        if (state.PausedByUser) return (NotSaved.PausedByUser, null);
        if (state.CardWaiting != null) return (NotSaved.WaitingForCard, state.CardWaiting);
        if (state.OffOnlyGames) return (NotSaved.WaitingForGame, null);
        if (state.StartError != null) return (NotSaved.StartFailed, state.StartError);
        // Not running for none of those reasons: it is on its way.
        return (NotSaved.JustStarted, null);
    }

    /// <summary>The kind of a failed save.</summary>
    public static NotSaved Classify(Exception error) => error switch
    {
        ClipNotSavedException notSaved => notSaved.Reason,
        // ERROR_DISK_FULL and ERROR_HANDLE_DISK_FULL.
        IOException io when io.HResult is unchecked((int)0x80070070) or unchecked((int)0x80070027) => NotSaved.DiskFull,
        TimeoutException or OperationCanceledException => NotSaved.TimedOut,
        _ => NotSaved.WriteFailed,
    };

    /// <summary>The overlay's title and text for <paramref name="why"/>; <paramref name="detail"/>
    /// says more where there is more to say.</summary>
    public static (string, string) Message(NotSaved why, string? detail, string resumeHint) => why switch
    {
        NotSaved.RecordingOff => (Loc.T("savecheck.recording.is.off"), Loc.T("savecheck.turn.it.on.in.settings.recorder")),
        NotSaved.PausedByUser => (Loc.T("savecheck.recording.is.paused"), resumeHint),
        NotSaved.WaitingForGame => (Loc.T("savecheck.waiting.for.a.game"), Loc.T("savecheck.pov.records.only.games.and.none")),
        NotSaved.WaitingForCard => (Loc.T("savecheck.waiting.for.the.capture.card"), detail ?? Loc.T("savecheck.check.that.it.s.plugged.in")),
        NotSaved.StartFailed => (Loc.T("savecheck.recording.couldn.t.start"), detail ?? Loc.T("savecheck.the.log.says.why")),
        NotSaved.JustStarted => (Loc.T("savecheck.nothing.recorded.yet"), Loc.T("savecheck.recording.just.started.try.again")),
        NotSaved.DiskFull => (Loc.T("savecheck.the.disk.is.full"), detail ?? Loc.T("savecheck.free.some.space.and.try")),
        NotSaved.TimedOut => (Loc.T("savecheck.saving.took.too.long"), Loc.T("savecheck.the.disk.or.processor.was")),
        NotSaved.EmptyFile => (Loc.T("savecheck.the.clip.came.out.empty"), Loc.T("savecheck.nothing.was.recorded.in.that")),
        _ => (Loc.T("savecheck.the.clip.couldn.t.be.saved"), detail ?? Loc.T("savecheck.the.log.says.why")),
    };

    /// <summary>How long to let a recording that fell behind catch up before saving: nothing under
    /// half a second behind, else the lag and a second more, at most ten seconds.</summary>
    public static TimeSpan CatchUpWait(double? lagSeconds) =>
        lagSeconds is double lag && lag >= 0.5 ? TimeSpan.FromSeconds(Math.Min(10, Math.Ceiling(lag + 1))) : TimeSpan.Zero;

    /// <summary>How long ffmpeg may take to copy <paramref name="bytes"/> into a clip: two minutes,
    /// and a second more for every 10 MiB (a slow hard drive's pace), at most an hour.</summary>
    public static TimeSpan CopyBudget(long bytes) =>
        TimeSpan.FromSeconds(Math.Min(3600, 120 + bytes / (10 << 20)));

    /// <summary>Free space a save needs at its peak: the pieces written out, the clip joined from
    /// them and, with a watermark, the clip drawn again; a tenth more and 200 MiB to spare.</summary>
    public static long PeakBytes(long bytes, bool watermark) =>
        (long)(bytes * (watermark ? 3 : 2) * 1.1) + 200L * 1024 * 1024;
}
