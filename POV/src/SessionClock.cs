using System.Text.RegularExpressions;

namespace POV;

/// <summary>A stretch of a long recording that was paused, so nothing of it is in the file.</summary>
public sealed record PauseSpan(DateTime Start, DateTime End)
{
    /// <summary>How much of the pause lies inside [from, to).</summary>
    public TimeSpan Within(DateTime from, DateTime to)
    {
        var start = Start > from ? Start : from;
        var end = End < to ? End : to;
        return end > start ? end - start : TimeSpan.Zero;
    }
}

/// <summary>The clock of a long recording: how much was recorded, and where a moment falls in the
/// file once the pauses are left out of it.</summary>
public static class SessionClock
{
    /// <summary>Time from <paramref name="started"/> to <paramref name="end"/> less the paused parts.</summary>
    public static TimeSpan Recorded(DateTime started, DateTime end, IEnumerable<PauseSpan> pauses)
    {
        if (end <= started) return TimeSpan.Zero;
        var paused = pauses.Aggregate(TimeSpan.Zero, (sum, p) => sum + p.Within(started, end));
        return end - started - paused;
    }

    /// <summary>The paused time before <paramref name="moment"/>: what a bookmark moves back by.</summary>
    public static TimeSpan PausedBefore(DateTime moment, IEnumerable<PauseSpan> pauses) =>
        pauses.Aggregate(TimeSpan.Zero, (sum, p) => sum + p.Within(DateTime.MinValue, moment));

    static readonly Regex Part = new(@"^stream(?:-(\d+))?\.(?:ts|mp4)$", RegexOptions.IgnoreCase);

    /// <summary>The place of a session part in its recording: "stream.ts" is 1, "stream-2.ts" 2;
    /// 0 for any other file.</summary>
    public static int PartFileNumber(string fileName)
    {
        var m = Part.Match(fileName);
        if (!m.Success) return 0;
        return !m.Groups[1].Success ? 1 : int.TryParse(m.Groups[1].Value, out int n) && n > 0 ? n : 0;
    }
}
